/*
 * Drives one install, update or removal through a single state switch, Go, which records the view,
 * rewrites every caption for the current language and mode, swaps the ready and status panels, and
 * sets the fill level and taskbar state. Start snapshots the options and runs Installer on a
 * worker task, while a Progress callback moves the target level. A per-frame handler eases the
 * shown level toward that target and redraws the clipped fill, the percentage, the taskbar value
 * and the step label. The progress fields and view are read and written only on the UI thread,
 * since Progress posts its reports back to the thread that created it. Shot reuses the same path
 * with motion off to paint one state into a PNG.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Galvaria.Setup
{
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Ready uses the options panel; every other view shares the status panel. While the view
        /// is Working, the window refuses to close.
        /// </summary>
        private enum View { Ready, Working, Done, Failed, Removed, NotInstalled }

        // Glyphs, in the identity's vocabulary: round caps, 2dp.
        private static readonly Geometry Arrow = Frozen("M5,12 H19 M13,6 L19,12 L13,18");
        private static readonly Geometry Check = Frozen("M5,12.5 L10,17.5 L19,7.5");
        /// <summary>
        /// The second stroke is only a tenth of a unit long, so with round caps it draws as a dot
        /// under the bar.
        /// </summary>
        private static readonly Geometry Bang = Frozen("M12,6 V13.5 M12,18 V18.1");
        private static readonly Geometry Minus = Frozen("M5,12 H19");
        private static readonly Geometry Cross = Frozen("M6,6 L18,18 M18,6 L6,18");

        /// <summary>
        /// One curve shared by Hide, Reveal and the badge, so fades and lifts all move the same
        /// way.
        /// </summary>
        private static readonly IEasingFunction Out = new Bezier
        {
            X1 = 0.23, Y1 = 1.0, X2 = 0.32, Y2 = 1.0,
        };

        /// <summary>
        /// Fixed for the window's life; it chooses captions, which options are shown and whether
        /// the water fills or empties.
        /// </summary>
        private readonly bool uninstallMode;
        /// <summary>
        /// Installed state and version are read once here, so the version line names what was
        /// present before any work ran.
        /// </summary>
        private readonly bool installed;
        private readonly string installedVersion;
        /// <summary>
        /// Not readonly because Shot can force the update layout.
        /// </summary>
        private bool updating;

        private string lang;
        /// <summary>
        /// Chooses the error text in the Failed view; it is reset only by the next failure.
        /// </summary>
        private Failure failure = Failure.Generic;
        private View view;
        /// <summary>
        /// The last step name reported by Installer; "close" is the name the labels treat as the
        /// opening step.
        /// </summary>
        private string step = "close";
        /// <summary>
        /// The options of the last successful install; the Done text reads its icon and autostart
        /// choices.
        /// </summary>
        private InstallOptions done = new InstallOptions();

        // The water. Progress is eased toward its target and measured against real work; the
        // wave amplitude carries it. Off whenever the user has asked Windows for less motion.
        private bool shotMode;
        /// <summary>
        /// The share of work reported so far, from 0 to 1; install only ever raises it and
        /// uninstall only ever lowers it.
        /// </summary>
        private double target;
        /// <summary>
        /// The level actually drawn; OnFrame eases it toward target and snaps onto it exactly, so
        /// equality tests against target terminate.
        /// </summary>
        private double shown;
        /// <summary>
        /// Wave phase in radians, advanced only while motion is on; in screenshots it stays at this
        /// starting value.
        /// </summary>
        private double phase = 1.2;
        /// <summary>
        /// Zero means no previous frame, so the next frame uses a nominal step instead of the idle
        /// gap.
        /// </summary>
        private TimeSpan lastFrame;
        /// <summary>
        /// Guards against subscribing the frame handler twice.
        /// </summary>
        private bool framesOn;

        /// <summary>
        /// Set only after an uninstall completes and its minimum display time passes; nothing here
        /// clears it again.
        /// </summary>
        public bool RemoveFolderOnExit { get; private set; }

        public SetupWindow(bool uninstall, string lang)
        {
            InitializeComponent();

            uninstallMode = uninstall;
            this.lang = lang;
            installed = Installer.IsInstalled;
            installedVersion = installed ? Installer.InstalledVersion : null;
            // An update is an install run over an existing installation; uninstall is never an
            // update.
            updating = !uninstall && installed;

            // On update the choices track what's already there, so the office that removed its
            // desktop icon doesn't get it back by double-clicking a new build.
            DesktopOption.IsChecked = !updating || Installer.HasDesktopIcon;
            // A fresh install starts with the icon on and autostart off; an update copies whatever
            // is currently configured.
            AutostartOption.IsChecked = updating && Installer.AutostartOn;

            if (uninstall)
            {
                // Uninstall offers only the data choice plus a red Remove button and Cancel.
                DesktopOption.Visibility = AutostartOption.Visibility =
                    OptionLine.Visibility = Visibility.Collapsed;
                DataOption.Visibility = Visibility.Visible;
                WhereNote.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Visible;
                GoButton.Style = (Style)FindResource("DangerButton");

                // With nothing to remove, the first Go call lands directly on the NotInstalled
                // view.
                if (!installed) view = View.NotInstalled;
            }

            MinButton.Tag = Minus;
            CloseButton.Tag = Cross;

            (lang == "uz" ? LangUz : LangRu).IsChecked = true;
            LangRu.Checked += (_, __) => SetLang("ru");
            LangUz.Checked += (_, __) => SetLang("uz");

            MinButton.Click += (_, __) => WindowState = WindowState.Minimized;
            CloseButton.Click += (_, __) => Close();
            GoButton.Click += (_, __) => Start();
            CancelButton.Click += (_, __) => Close();
            StatusPrimary.Click += (_, __) => StatusAction();
            StatusSecondary.Click += (_, __) => Close();

            MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws unless the left button is down; the check and the catch keep a
                // release or a race from escaping the handler.
                if (e.ButtonState != MouseButtonState.Pressed) return;
                try { DragMove(); } catch (InvalidOperationException) { }
            };

            KeyDown += OnKey;
            // This covers Alt+F4 and every Close call here but a screenshot's, not only the title-bar button.
            Closing += (_, e) => e.Cancel = view == View.Working && !shotMode;

            // The first view appears without animation.
            Go(view, animate: false);
        }

        /// <summary>
        /// Resolved from lang on every read, so a language switch takes effect at the next
        /// ApplyTexts.
        /// </summary>
        private Texts T { get { return Texts.For(lang); } }
        /// <summary>
        /// The wave amplitude in SetFill follows only this system setting, so screenshots still
        /// show a wavy surface, frozen at the starting phase.
        /// </summary>
        private static bool Waves { get { return SystemParameters.ClientAreaAnimation; } }
        /// <summary>
        /// False both under reduced motion and in screenshots; every animation and easing choice
        /// goes through it.
        /// </summary>
        private bool Motion { get { return Waves && !shotMode; } }

        private static Geometry Frozen(string data)
        {
            var g = Geometry.Parse(data);
            g.Freeze();
            return g;
        }

        private void SetLang(string value)
        {
            // Reapplying everything at once keeps the title, options and status in one language
            // even mid-install.
            lang = value;
            ApplyTexts();
        }

        private void ApplyTexts()
        {
            // Every caption is rewritten from scratch; this runs on each Go, each language switch
            // and each progress report. Mode picks the text in the order uninstall, then update,
            // then install.
            var t = T;

            Title = uninstallMode ? t.WindowUninstall : updating ? t.UpdateTitle : t.InstallTitle;
            Tag1.Text = t.Tag1;
            Tag2.Text = t.Tag2;
            MinButton.ToolTip = t.Minimize;
            CloseButton.ToolTip = t.Close;

            Heading.Text = uninstallMode ? t.UninstallTitle : updating ? t.UpdateTitle : t.InstallTitle;
            Lead.Text = uninstallMode ? t.UninstallLead : updating ? t.UpdateLead : t.InstallLead;

            DesktopTitle.Text = t.Desktop;
            DesktopHint.Text = t.DesktopHint;
            AutostartTitle.Text = t.Autostart;
            AutostartHint.Text = t.AutostartHint;
            DataTitle.Text = t.RemoveData;
            DataHint.Text = t.RemoveDataHint;
            // The install path is shown as-is in both languages, with a tooltip for when the label
            // is trimmed.
            WherePath.Text = Installer.InstallDir;
            WherePath.ToolTip = Installer.InstallDir;
            NoAdmin.Text = t.NoAdmin;

            GoButton.Content = uninstallMode ? t.Remove : updating ? t.Update : t.Install;
            GoButton.Tag = uninstallMode ? null : Arrow;
            CancelButton.Content = t.Cancel;

            VersionText.Text = VersionLine(t);

            // Ready has no case because its captions are set above; Working updates only the step
            // line.
            switch (view)
            {
                case View.Working: StatusText.Text = StepText(t); break;
                case View.Done:
                    StatusTitle.Text = updating ? t.DoneUpdated : t.DoneTitle;
                    // With the icon and autostart both chosen this reads DoneText, a space, then
                    // DoneAutostart; with neither it is DoneTextNoIcon alone.
                    StatusText.Text = (done.DesktopIcon ? t.DoneText : t.DoneTextNoIcon)
                        + (done.Autostart ? " " + t.DoneAutostart : "");
                    StatusPrimary.Content = t.Open;
                    StatusSecondary.Content = t.Close;
                    break;
                case View.Failed:
                    StatusTitle.Text = t.FailTitle;
                    StatusText.Text =
                        failure == Failure.NoPayload ? t.ErrNoPayload :
                        failure == Failure.Busy ? t.ErrBusy :
                        failure == Failure.Disk ? string.Format(t.ErrDisk, Installer.DiskName) :
                        t.ErrGeneric;
                    StatusPrimary.Content = t.Retry;
                    StatusSecondary.Content = t.Close;
                    break;
                case View.Removed:
                    StatusTitle.Text = t.RemovedTitle;
                    StatusText.Text = t.RemovedText;
                    StatusPrimary.Content = t.Close;
                    break;
                // NotInstalled sets no body text; Go collapses that line for this view.
                case View.NotInstalled:
                    StatusTitle.Text = t.NotInstalled;
                    StatusPrimary.Content = t.Close;
                    break;
            }
        }

        // What the work is doing right now, so a wait reads as a process and not a stall.
        // Install thresholds match Installer; uninstall mirrors the same scale from the top.
        private string StepText(Texts t)
        {
            // Uninstall starts full, so the closing label holds only while the level is above 0.85
            // and no later step has been reported.
            if (uninstallMode)
            {
                return shown > 0.85 && step == "close" ? t.StepClose
                     : t.StepRemove;
            }

            // The step name matters only for the closing label; after that the level alone
            // decides. For example, 0.5 reads as copying, 0.9 as icons and 0.95 as finishing.
            if (shown < 0.06 && step == "close") return t.StepClose;
            if (shown < 0.84) return t.StepCopy;
            if (shown < 0.93) return t.StepIcons;
            return t.StepFinish;
        }

        private string VersionLine(Texts t)
        {
            // When installed 1.2 is updated by running 1.3, the update format gets both; when they
            // match, the plain line shows the running version.
            string now = Installer.Version;
            if (uninstallMode)
            {
                // Say what version is leaving, even when running this from a newer folder.
                return string.Format(t.Version, installedVersion ?? now);
            }

            if (updating && installedVersion != null && installedVersion != now)
                return string.Format(t.VersionUpdate, installedVersion, now);

            return string.Format(t.Version, now);
        }

        // ------------------------------------------------------------------ the views

        private void Go(View next, bool animate = true)
        {
            // The previous view is kept so the transitions below can tell an opening from a return
            // out of Working.
            View previous = view;
            view = next;
            // Without motion every transition below is instant, whatever the caller asked.
            animate = animate && Motion;

            ApplyTexts();

            bool ready = next == View.Ready;
            bool working = next == View.Working;

            // Disabled while working, together with the Closing cancel, so nothing interrupts the
            // installer task.
            CloseButton.IsEnabled = !working;

            if (!ready)
            {
                // Only install shows a number; Draw never updates the percentage in uninstall
                // mode.
                Percent.Visibility = working && !uninstallMode ? Visibility.Visible : Visibility.Collapsed;
                // The mark and the percentage carry the waiting on their own; a second spinner
                // under them would be the Microsoft-2013 motif this design exists to replace.
                StatusTitle.Visibility = working ? Visibility.Collapsed : Visibility.Visible;
                StatusText.Visibility = next == View.NotInstalled ? Visibility.Collapsed : Visibility.Visible;
                // Hidden rather than Collapsed keeps the buttons' space reserved, so the block
                // does not shift when they return.
                StatusButtons.Visibility = working ? Visibility.Hidden : Visibility.Visible;
                // Removed and NotInstalled offer only the primary button, which closes the window.
                StatusSecondary.Visibility = next == View.Done || next == View.Failed ? Visibility.Visible : Visibility.Collapsed;
                StatusPrimary.Tag = next == View.Done ? Arrow : null;

                // The hint sits on the block's axis whether or not that label is drawn.
                StatusText.Margin = new Thickness(0, working && uninstallMode ? 22 : 10, 0, 0);
                var offset = new Thickness(0, working ? (uninstallMode ? 128 : 92) : 16, 0, 0);

                // The offset is an arrangement fact; only its path is drawn. Setting Margin while a
                // margin animation holds it would keep the farther of the two, so give way first.
                StatusStack.BeginAnimation(FrameworkElement.MarginProperty, null);
                // The slide plays only when work ends; with FillBehavior.Stop, the base margin set
                // next takes over once it finishes, so the final position is the same either way.
                if (animate && previous == View.Working && !working)
                {
                    StatusStack.BeginAnimation(FrameworkElement.MarginProperty,
                        new ThicknessAnimation(StatusStack.Margin, offset, TimeSpan.FromMilliseconds(420))
                        {
                            EasingFunction = new Bezier { X1 = 0.65, Y1 = 0, X2 = 0.35, Y2 = 1 },
                            FillBehavior = FillBehavior.Stop,
                        });
                }

                StatusStack.Margin = offset;

                bool outcome = next == View.Done || next == View.Failed;
                Badge.Visibility = outcome ? Visibility.Visible : Visibility.Collapsed;
                // Colour and glyph are set even while the badge is collapsed, so its next
                // appearance is already correct.
                BadgeDot.Fill = (Brush)FindResource(next == View.Failed ? "Danger" : "Green");
                BadgeGlyph.Data = next == View.Failed ? Bang : Check;
            }

            // Geometry setters only below; the clip is drawn every frame from here on.
            switch (next)
            {
                case View.Working:
                    // Working subscribes the frame handler, which does nothing if it is already
                    // subscribed, and draws once so the first frame is not blank.
                    Taskbar.ProgressState = TaskbarItemProgressState.Normal;
                    Frames(true);
                    Draw();
                    break;
                case View.Done:
                    Taskbar.ProgressState = TaskbarItemProgressState.None;
                    // Settle has already let the water reach full, so jumping to 1 shows no step.
                    target = shown = 1;
                    Draw();
                    break;
                case View.Failed:
                    Taskbar.ProgressState = TaskbarItemProgressState.Error;
                    // A full red bar marks the error while the water drains; the frame handler
                    // stops itself once shown reaches zero, because the view is no longer Working.
                    Taskbar.ProgressValue = 1;
                    target = 0;
                    if (Motion) Frames(true);
                    else { shown = 0; Draw(); }
                    break;
                case View.Removed:
                case View.NotInstalled:
                    Taskbar.ProgressState = TaskbarItemProgressState.None;
                    target = shown = 0;
                    Draw();
                    break;
            }

            if (ready)
            {
                // Returning to Ready hides the status panel at once.
                Show(ReadyPanel);
                Hide(StatusPanel, animate: false);
            }
            else if (previous == View.Ready && animate)
            {
                Hide(ReadyPanel, animate: true);
                Show(StatusPanel);
                // The whole vessel rises as one body of water, then its surface lapses - the same
                // signature the window opened with. The label and its hint arrive last.
                Reveal(90, MarkHost, (Percent.Visibility == Visibility.Visible ? Percent : StatusTitle), StatusText);
            }
            else
            {
                Hide(ReadyPanel, animate: false);
                Show(StatusPanel);
                if (animate) Reveal(140, StatusTitle, StatusText, StatusButtons);
            }

            // Only a successful install with motion gets the mark's bounce; a failure stamps the
            // badge alone.
            if (next == View.Done || next == View.Failed)
                Pop(bounceMark: next == View.Done && animate, animate: animate);
        }

        private static void Show(FrameworkElement panel)
        {
            // A running or held opacity animation would override the local value, so it is cleared
            // before setting Opacity to 1.
            panel.BeginAnimation(OpacityProperty, null);
            panel.Opacity = 1;
            panel.Visibility = Visibility.Visible;
        }

        private void Hide(FrameworkElement panel, bool animate)
        {
            // An instant hide, or a panel that is already hidden, collapses at once and drops any
            // fade.
            if (!animate || panel.Visibility != Visibility.Visible)
            {
                panel.BeginAnimation(OpacityProperty, null);
                panel.Visibility = Visibility.Collapsed;
                return;
            }

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140)) { EasingFunction = Out };
            fade.Completed += (_, __) =>
            {
                // A reversal can win while the fade is still running; don't blank a live panel.
                if (panel == ReadyPanel && view == View.Ready) return;
                panel.BeginAnimation(OpacityProperty, null);
                panel.Visibility = Visibility.Collapsed;
            };
            panel.BeginAnimation(OpacityProperty, fade);
            // Each hide installs a new lift transform, which replaces whatever RenderTransform the
            // panel had.
            var lift = new TranslateTransform();
            panel.RenderTransform = lift;
            lift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, -8, TimeSpan.FromMilliseconds(140)) { EasingFunction = Out });
        }

        private void Reveal(int delay, params FrameworkElement[] items)
        {
            // The stagger slot advances only for visible items. For example, delay 90 with three
            // visible items starts them at 90, 145 and 200 ms.
            int step = 0;
            foreach (var item in items)
            {
                if (item.Visibility != Visibility.Visible) continue;

                // The row rises straight out of the water: a shorter lift and a faster curve than
                // the panel's, so they never travel as one body.
                TimeSpan begin = TimeSpan.FromMilliseconds(delay + step * 55);
                item.BeginAnimation(OpacityProperty, null);
                // Opacity is set to 0 and the offset starts at 10 before the delayed animations,
                // because before its BeginTime an animation shows the base value; without this the
                // item would flash in place during the delay.
                item.Opacity = 0;
                item.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = begin, EasingFunction = Out });

                // The water rises inside its glass, so the glass holds still as it does. Keeping
                // the scale transform and lifting with a second one; chaining would orbit the mark.
                var offset = new TranslateTransform(0, 10);
                // The new group reuses the mark's existing scale, so Pop's bounce still finds and
                // drives it through FindScale.
                if (item == MarkHost)
                {
                    var group = new TransformGroup();
                    group.Children.Add(FindScale(MarkHost));
                    group.Children.Add(offset);
                    MarkHost.RenderTransform = group;
                }
                else item.RenderTransform = offset;

                offset.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(300)) { BeginTime = begin, EasingFunction = Out });

                step++;
            }
        }

        /// <summary>
        /// Returns a direct ScaleTransform or the first one inside a group; otherwise it returns a
        /// fresh one, which Reveal then places in its group.
        /// </summary>
        private static ScaleTransform FindScale(UIElement element)
        {
            var transform = element.RenderTransform;
            var scale = transform as ScaleTransform;
            if (scale != null) return scale;

            var group = transform as TransformGroup;
            if (group != null)
            {
                foreach (var child in group.Children)
                {
                    var found = child as ScaleTransform;
                    if (found != null) return found;
                }
            }

            return new ScaleTransform();
        }

        private void Pop(bool bounceMark, bool animate)
        {
            // The badge's transform is the ScaleTransform declared in the window markup.
            var scale = (ScaleTransform)Badge.RenderTransform;

            if (!animate)
            {
                // Clearing the animations before setting values makes the badge appear whole even
                // if an earlier pop is still running.
                Badge.BeginAnimation(OpacityProperty, null);
                Badge.Opacity = 1;
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                scale.ScaleX = scale.ScaleY = 1;
                return;
            }

            // 1.00 -> 1.06 -> 1.00 on the vessel once it holds the whole river. A closed snap.
            if (bounceMark)
            {
                var mark = FindScale(MarkHost);
                // The mark reaches 1.06 at 170 ms and returns to 1.0 at 480 ms, with both axes
                // sharing one timeline.
                var bounce = new DoubleAnimationUsingKeyFrames();
                bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(170)), Out));
                bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(480)),
                    new SineEase { EasingMode = EasingMode.EaseInOut }));
                mark.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
                mark.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
            }

            // A quiet 0.55 -> 1.0, opacity 0 -> 1, and never past 420ms from appearing.
            // The stamp lands as the mark has for a moment already; late, with no overshoot.
            TimeSpan begin = TimeSpan.FromMilliseconds(bounceMark ? 140 : 0);
            // Both base values are set to the start state because the animations may begin 140 ms
            // late, and until then the base value shows.
            Badge.Opacity = 0;
            Badge.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { BeginTime = begin });

            var grow = new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(420))
            {
                BeginTime = begin,
                EasingFunction = new BackEase { Amplitude = 0.45, EasingMode = EasingMode.EaseOut },
            };
            scale.ScaleX = scale.ScaleY = 0.55;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }

        // ------------------------------------------------------------------ the drawing

        private void Frames(bool on)
        {
            // Turning on resets lastFrame as well, so the first step after a pause is a nominal
            // 1/60 s.
            if (on == framesOn) return;
            framesOn = on;
            lastFrame = TimeSpan.Zero;

            if (on) CompositionTarget.Rendering += OnFrame;
            else CompositionTarget.Rendering -= OnFrame;
        }

        // One body of water: ease toward the measured share, breathe two sine crests inside the
        // glass while the work runs. The crest eases to rest when the share holds, so the decision
        // and the fill stop as one; the surface itself never stops a measurement.
        private void OnFrame(object sender, EventArgs e)
        {
            // Rendering can fire more than once for the same frame time, so repeats are skipped.
            TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
            if (now == lastFrame) return;

            // The step is capped at 0.1 s, so a stalled frame cannot jump the water.
            double dt = lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min(0.1, (now - lastFrame).TotalSeconds);
            lastFrame = now;

            if (Motion)
            {
                double gap = target - shown;
                // Each frame closes a fraction of the gap at a rate of 2.6 per second, but never
                // less than 0.5 per second. For a gap of 0.5 at 1/60 s that is about 0.021; for a
                // gap of 0.01 the 0.0083 floor wins.
                double step = Math.Max(Math.Abs(gap) * (1 - Math.Exp(-dt * 2.6)), dt * 0.5);
                // Snapping onto target once the gap fits inside one step is what lets the equality
                // checks below and in Settle end.
                shown = Math.Abs(gap) <= step ? target : shown + Math.Sign(gap) * step;
                // One full wave cycle every 1.8 s.
                phase += dt * 2 * Math.PI / 1.8;
            }
            else
            {
                shown = target;
            }

            Draw();

            if (view == View.Working)
            {
                // The label is rewritten only when it actually changes.
                string label = StepText(T);
                if (StatusText.Text != label) StatusText.Text = label;
            }

            // During Working the handler keeps running for the waves; afterwards it unsubscribes
            // once the level has settled.
            if (view != View.Working && shown == target) Frames(false);
        }

        private void Draw()
        {
            SetFill(shown);

            if (!uninstallMode)
                PercentValue.Text = ((int)Math.Floor(shown * 100 + 1e-6)).ToString(CultureInfo.InvariantCulture);

            // Removal fills the taskbar bar as the water empties.
            if (view == View.Working) Taskbar.ProgressValue = uninstallMode ? 1 - shown : shown;
        }

        // The water over the glass: two sine crests across the mark's own box.
        // Engine time only, never a clock; the same path serves every point of the climb.
        private void SetFill(double level)
        {
            // The ends skip the wave path: no clip shows the whole fill image, and an empty clip
            // hides it.
            if (level >= 0.999) { MarkFill.Clip = null; return; }
            if (level <= 0.001) { MarkFill.Clip = Geometry.Empty; return; }

            double width = MarkHost.Width;
            double height = MarkHost.Height;
            // The amplitude tapers near both ends so the crest never pokes past the glass. It is
            // full between 0.125 and 0.875; at 0.05 it is 4.2 times 0.4, about 1.7.
            double amp = (Waves ? 4.2 : 0) * Math.Min(1, Math.Min(level, 1 - level) * 8);
            // The surface height is measured from the top: at level 0.75 in the 64-unit mark the
            // line sits at 16.
            double line = height * (1 - level);

            var ring = new StreamGeometry();
            using (var ctx = ring.Open())
            {
                // The figure starts 2 units outside the bottom-left corner so the clip edges never
                // show a hairline.
                ctx.BeginFigure(new Point(-2, height + 2), isFilled: true, isClosed: true);
                // Sampled every 3 units; the two sines run about 1.3 and 2.7 cycles across the
                // width and drift in opposite directions as phase grows.
                for (double x = -2; x <= width + 2; x += 3)
                {
                    double angle = x / width * 2 * Math.PI;
                    ctx.LineTo(new Point(x, line + amp * Math.Sin(angle * 1.3 + phase)
                        + amp * 0.35 * Math.Sin(angle * 2.7 - phase * 1.4)), true, true);
                }
                ctx.LineTo(new Point(width + 2, height + 2), true, true);
            }

            // Frozen so the clip is not tracked for changes; a new one is built every frame.
            ring.Freeze();
            MarkFill.Clip = ring;
        }

        // ------------------------------------------------------------------ the work

        private async void Start()
        {
            // Start is async void because it is an event handler; this guard stops Enter or Retry
            // from starting a second run while one is working.
            if (view == View.Working) return;

            if (uninstallMode) await RunUninstall();
            else await RunInstall();
        }

        private async Task RunInstall()
        {
            // The choices are read before the view changes, because Retry from Failed reuses the
            // same checkbox values.
            var options = new InstallOptions
            {
                DesktopIcon = DesktopOption.IsChecked == true,
                Autostart = AutostartOption.IsChecked == true,
                Lang = lang,
            };

            // The level is reset so a retry after a failure fills from empty again.
            target = shown = 0;
            step = "close";
            Go(View.Working);

            var progress = new Progress<Progress>(p =>
            {
                // Reports that arrive after the view has left Working are dropped.
                if (view != View.Working) return;
                target = Math.Max(target, p.Share);
                step = p.Step;
                ApplyTexts();
            });

            var started = DateTime.UtcNow;
            try
            {
                // The install runs on a pool thread and the await resumes on the UI thread; an
                // exception thrown inside surfaces here and goes to Fail.
                await Task.Run(() => Installer.Install(options, progress));
                target = 1;
                // The view stays on Working until the water is full and the minimum time has
                // passed.
                await Settle(started, 1);
                // Recorded only on success, so the Done text describes what was actually
                // installed.
                done = options;
                Go(View.Done);
            }
            catch (Exception ex) { Fail(ex); }
        }

        private async Task RunUninstall()
        {
            bool removeData = DataOption.IsChecked == true;

            // Uninstall starts with a full vessel and drains toward zero.
            target = shown = 1;
            step = "close";
            Go(View.Working);

            var progress = new Progress<Progress>(p =>
            {
                if (view != View.Working) return;
                // Only further along, never back toward full once emptying has begun.
                target = Math.Min(target, p.Share);
                step = p.Step;
                ApplyTexts();
            });

            var started = DateTime.UtcNow;
            try
            {
                await Task.Run(() => Installer.Uninstall(removeData, progress));
                target = 0;
                await Settle(started, 0);
                // Set before the Removed view, so closing from there reports it.
                RemoveFolderOnExit = true;
                Go(View.Removed);
            }
            catch (Exception ex) { Fail(ex); }
        }

        private async Task Settle(DateTime started, double level)
        {
            // A very fast run still shows the water for at least 1.5 s with motion, or 0.3 s
            // without. Without motion the frame handler has already snapped shown onto level, so
            // only the time is checked.
            var least = TimeSpan.FromSeconds(Motion ? 1.5 : 0.3);
            while ((Motion && shown != level) || DateTime.UtcNow - started < least)
                await Task.Delay(30);
        }

        private void Fail(Exception ex)
        {
            Log(ex);
            // Only SetupException carries a specific kind; every other exception becomes the
            // generic message.
            failure = ex is SetupException se ? se.Kind : Failure.Generic;
            Go(View.Failed);
        }

        private void StatusAction()
        {
            switch (view)
            {
                case View.Done:
                    // A launch failure is logged but never blocks closing.
                    try { Installer.Launch(); } catch (Exception ex) { Log(ex); }
                    Close();
                    break;
                case View.Failed:
                    // Retry reruns with the options still held by the hidden ready panel.
                    Start();
                    break;
                default:
                    Close();
                    break;
            }
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Keys already handled by a focused control, such as a button's own Enter, are left
            // alone.
            if (e.Handled) return;
            if (e.Key == Key.Escape && view != View.Working) { Close(); e.Handled = true; }
            else if (e.Key == Key.Return)
            {
                if (view == View.Ready) Start();
                else if (view != View.Working) StatusAction();
                e.Handled = true;
            }
        }

        public static void Log(Exception ex)
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "Galvaria-Setup.log");
                // Each entry records a local timestamp, the running version and the full exception
                // text, followed by a blank line.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "  " + Installer.Version + "\r\n" + ex + "\r\n\r\n");
            }
            catch { }
        }

        // ------------------------------------------------------------------ screenshots

        // For render.ps1 only: draw a chosen state deterministically and write a transparent PNG.
        public void Shot(string path, string state, double progress)
        {
            // With shotMode on, Motion is false, so every Go below is instant and the frame
            // handler snaps instead of easing.
            shotMode = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The window is shown far off-screen, unactivated and out of the taskbar, so it can
            // render without appearing.
            Left = -20000;
            Top = -20000;
            ShowActivated = false;
            ShowInTaskbar = false;
            Show();

            switch (state)
            {
                case "update":
                    updating = true;
                    DesktopOption.IsChecked = true;
                    AutostartOption.IsChecked = true;
                    Go(View.Ready, animate: false);
                    break;
                case "installing":
                case "removing":
                    // Both values are set so the level stays exactly at the requested share;
                    // stopping frames afterwards keeps anything from moving it.
                    target = shown = progress;
                    // The labels still follow the constructor's mode, so "removing" draws
                    // uninstall texts only when the window was created for uninstall.
                    step = state == "removing" ? "remove" : "copy";
                    Go(View.Working, animate: false);
                    Frames(false);
                    Draw();
                    break;
                case "done":
                    done = new InstallOptions { DesktopIcon = true, Autostart = true };
                    Go(View.Done, animate: false);
                    break;
                case "fail":
                    failure = Failure.Busy;
                    Go(View.Failed, animate: false);
                    // The water is forced empty at once; without motion no frame would drain it.
                    Frames(false); shown = 0; Draw();
                    break;
                case "removed":
                    Go(View.Removed, animate: false);
                    break;
                case "notinstalled":
                    Go(View.NotInstalled, animate: false);
                    break;
                default:
                    Go(View.Ready, animate: false);
                    break;
            }

            // Let layout and any bounce settle, without a wall-clock wait.
            Pump(TimeSpan.FromMilliseconds(700));
            UpdateLayout();

            // 2x, painted onto slate first. The window itself is transparent over the desktop, so the
            // captions and amber ramp would otherwise be judged against whatever the renderer had at hand.
            int w = (int)Math.Ceiling(ActualWidth * 2);
            int h = (int)Math.Ceiling(ActualHeight * 2);

            var glass = new RenderTargetBitmap(w, h, 192, 192, PixelFormats.Pbgra32);
            glass.Render(this);

            var frame = new DrawingVisual();
            using (var ctx = frame.RenderOpen())
            {
                // The rectangle is in units; the 192 DPI target scales it to the full pixel size.
                var slate = new Rect(0, 0, ActualWidth, ActualHeight);
                ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xCF, 0xD6, 0xD2)), null, slate);
                ctx.DrawImage(glass, slate);
            }

            var flat = new RenderTargetBitmap(w, h, 192, 192, PixelFormats.Pbgra32);
            flat.Render(frame);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(flat));
            // Creates the parent folder first, so a new output directory does not fail the write.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = File.Create(path)) encoder.Save(stream);

            Close();
        }

        private static void Pump(TimeSpan time)
        {
            // A nested dispatcher frame keeps input, layout and rendering running, and the timer
            // ends it after the given span.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = time };
            timer.Tick += (_, __) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
    }
}
