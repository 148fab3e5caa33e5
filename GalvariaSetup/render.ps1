# Renders each state of the setup window, install and uninstall, to PNG files through the setup's
# /shot mode: one file per mode and state, named like install-done.png. The captions follow the
# language the desk app has saved.
#   .\render.ps1 [-Setup path\to\GalvariaSetup.exe] [-Out folder]
param(
    [string]$Setup = (Join-Path $PSScriptRoot 'bin\Debug\net48\GalvariaSetup.exe'),
    [string]$Out = (Join-Path $PSScriptRoot 'shots')
)

# A state may carry the progress share after a colon.
$modes = @(
    @{ Name = 'install';   Flags = @();             States = 'ready', 'update', 'installing:0.42', 'done', 'fail' },
    @{ Name = 'uninstall'; Flags = @('/uninstall'); States = 'ready', 'removing:0.5', 'fail', 'removed', 'notinstalled' }
)

foreach ($mode in $modes) {
    foreach ($entry in $mode.States) {
        $state, $share = $entry -split ':'
        $png = Join-Path $Out ("{0}-{1}.png" -f $mode.Name, $state)
        $arguments = $mode.Flags + @('/shot', $png, $state)
        if ($share) { $arguments += $share }
        # Piping a window program's run into Out-Null waits for it to end.
        & $Setup @arguments | Out-Null
        Write-Host $png
    }
}
