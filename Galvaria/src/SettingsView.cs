/*
 * Builds the settings screen in code as a WPF control, with a left column of card sections for
 * printing, sound, app behaviour and server, and a right column showing a sample label preview.
 * Toggles and segment choices write straight into the AppSettings object from Store.Current and
 * save it at once. Label options also redraw the preview. The printer list is fetched
 * asynchronously on load and on refresh, and a request counter drops stale results; that list and
 * the saved printer name together decide whether test printing is allowed. The server form checks
 * and probes an address before switching servers, clearing the session and rebooting the main
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Galvaria
{
    /// <summary>Sozlamalar — printer, printer sozlashlari, ovoz, ilova, server.</summary>
    public class SettingsView : UserControl
    {
        /// <summary>
        /// Reads Store.Current on every access instead of caching it, so each handler works on
        /// whatever object Store holds at that moment.
        /// </summary>
        private static AppSettings S
        {
            get { return Store.Current; }
        }

        /// <summary>
        /// Assigned in the constructor before PrintSection runs, because PrintSection puts it into
        /// the test row and UpdateTest toggles it; built later, that row would receive null.
        /// </summary>
        private readonly Button test;
        /// <summary>
        /// Host whose content is swapped between the loading spinner and the list of printer
        /// choices.
        /// </summary>
        private readonly ContentControl printers = new ContentControl { Focusable = false };
        /// <summary>
        /// Host whose whole content RenderPreview replaces on every redraw.
        /// </summary>
        private readonly ContentControl preview = new ContentControl { Focusable = false };
        /// <summary>
        /// Last printer list that LoadPrinters accepted. It is null until the first load finishes;
        /// RenderPrinters treats null as empty and UpdateTest as not found.
        /// </summary>
        private List<PrinterInfo> list;
        /// <summary>
        /// Request counter: each LoadPrinters call takes the next number, and only the call still
        /// holding the latest number may publish its result.
        /// </summary>
        private int listNo;

        public SettingsView()
        {
            test = Ui.Button(L.T("s.test"), "Btn", "Printer", TestPrint);
            test.Tag = "test-print";

            var wrap = new Grid { Margin = new Thickness(28, 22, 28, 24) };
            // Settings column is capped at 680px, followed by a fixed 24px gap and an auto-sized
            // column for the preview.
            wrap.ColumnDefinitions.Add(new ColumnDefinition { MaxWidth = 680 });
            wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var body = new StackPanel();
            var title = Ui.Text(L.T("nav.settings"), "H1");
            title.Margin = new Thickness(0, 0, 0, 18);
            body.Children.Add(title);
            body.Children.Add(PrintSection());
            body.Children.Add(SoundSection());
            body.Children.Add(AppSection());
            body.Children.Add(ServerSection());

            // Oʻngda — chek koʻrinishi (sarlavha bilan)
            var side = new StackPanel
            {
                Margin = new Thickness(0, 46, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            var previewHead = Ui.Text(L.T("s.preview"), "Sub");
            previewHead.Margin = new Thickness(0, 0, 0, 8);
            side.Children.Add(previewHead);
            side.Children.Add(preview);

            // Body stays in column 0 by default, so only the side panel needs an explicit column.
            Grid.SetColumn(side, 2);
            wrap.Children.Add(body);
            wrap.Children.Add(side);
            Content = Ui.Scroll(wrap);

            // Preview is drawn first, then the printer fetch starts without being awaited, so the
            // handler returns while the list loads. If Loaded fires again, the fetch reruns and
            // the counter discards older results.
            Loaded += delegate
            {
                RenderPreview();
                LoadPrinters();
            };
        }

        // ---- yordamchilar ----------------------------------------------------

        private static void Change(Action<AppSettings> set)
        {
            set(S);
            // Saved after every single change, so each click is persisted on its own with no
            // batching.
            Store.Save();
        }

        /// <summary>
        /// Card layout: H2 heading, optional subtitle, an 8px spacer, then the rows in the order
        /// given.
        /// </summary>
        private static Border Section(string title, string sub, params UIElement[] rows)
        {
            var panel = new StackPanel();
            panel.Children.Add(Ui.Text(title, "H2"));
            if (sub != null)
            {
                var note = Ui.Text(sub, "Sub");
                note.Margin = new Thickness(0, 4, 0, 0);
                panel.Children.Add(note);
            }
            panel.Children.Add(new Border { Height = 8 });
            foreach (var row in rows) panel.Children.Add(row);

            return new Border
            {
                Style = Ui.Style("Card"),
                Padding = new Thickness(22, 18, 22, 10),
                Margin = new Thickness(0, 0, 0, 16),
                Child = panel
            };
        }

        /// <summary>Sarlavha + izoh chapda, boshqaruv oʻngda — bitta qator.</summary>
        private static FrameworkElement Row(string title, string hint, UIElement control, bool first = false)
        {
            var grid = new Grid { Margin = new Thickness(0, 11, 0, 11) };
            // Star column takes the title and hint text, and the auto column holds the control at
            // its natural width.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            info.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap });
            if (hint != null)
            {
                var note = Ui.Text(hint, "Sub");
                note.Margin = new Thickness(0, 2, 0, 0);
                info.Children.Add(note);
            }
            grid.Children.Add(info);

            // Only FrameworkElement has VerticalAlignment; any other UIElement keeps its default
            // alignment.
            var element = control as FrameworkElement;
            if (element != null) element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);

            var row = new StackPanel();
            // Divider goes above every row except one marked first, so a card that opens with a
            // row gets no line directly under its heading.
            if (!first) row.Children.Add(new Border { Height = 1, Background = Ui.Brush("Line") });
            row.Children.Add(grid);
            return row;
        }

        private static CheckBox Switch(string label, bool value, Action<bool> set, string tag = null)
        {
            // Label becomes the automation name because the switch has no visible text of its own.
            var check = new CheckBox { Style = Ui.Style("Switch"), IsChecked = value, Tag = tag };
            AutomationProperties.SetName(check, label);
            // Click fires on user interaction but not when IsChecked is set in code. Comparing
            // with true maps an indeterminate state to false.
            check.Click += delegate { set(check.IsChecked == true); };
            return check;
        }

        // ---- Printer ---------------------------------------------------------

        private FrameworkElement PrintSection()
        {
            var printerRow = new Grid { Margin = new Thickness(0, 6, 0, 4) };
            printerRow.ColumnDefinitions.Add(new ColumnDefinition());
            printerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock { Text = L.T("s.printer"), FontSize = 14, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
            printerRow.Children.Add(name);

            var refresh = Ui.IconButton("Refresh", L.T("s.refresh"), delegate { LoadPrinters(); }, "BtnIcon");
            Grid.SetColumn(refresh, 1);
            printerRow.Children.Add(refresh);

            var printerBlock = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            printerBlock.Children.Add(printerRow);
            // Negative side margins let the choice items reach 10px past the card padding on each
            // side.
            printers.Margin = new Thickness(-10, 0, -10, 0);
            printerBlock.Children.Add(printers);

            var paper = Ui.Segments(new[] { Ui.Opt("58", L.T("s.paper58")), Ui.Opt("80", L.T("s.paper80")) },
                S.Paper.ToString(), delegate(string v)
            {
                // Any value other than "58" is stored as 80, so "80" gives 80 and "58" gives 58.
                // The preview is then rebuilt from the updated settings.
                Change(s => s.Paper = v == "58" ? 58 : 80);
                RenderPreview();
            }, "Seg");

            var copies = Ui.Segments(new[] { Ui.Opt("1", "1"), Ui.Opt("2", "2"), Ui.Opt("3", "3") },
                S.LabelCopies.ToString(), v => Change(s => s.LabelCopies = int.Parse(v)), "Seg");

            var testRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 12) };
            testRow.Children.Add(test);

            var showQr = Row(L.T("s.labelQr"), null, Switch(L.T("s.labelQr"), S.LabelQr,
                v => ChangeLabel(s => s.LabelQr = v), "label-qr"));

            return Section(L.T("s.print"), L.T("s.printSub"),
                printerBlock,
                Row(L.T("s.paper"), null, paper),
                Row(L.T("s.auto"), L.T("s.autoHint"),
                    Switch(L.T("s.auto"), S.LabelAuto, v => Change(s => s.LabelAuto = v), "label-auto")),
                Row(L.T("s.copies"), null, copies),
                Row(L.T("s.labelName"), null, Switch(L.T("s.labelName"), S.LabelName, v => ChangeLabel(s => s.LabelName = v))),
                Row(L.T("s.labelPrice"), null, Switch(L.T("s.labelPrice"), S.LabelPrice, v => ChangeLabel(s => s.LabelPrice = v))),
                showQr,
                new Border { Height = 1, Background = Ui.Brush("Line") },
                testRow);
        }

        /// <summary>
        /// Used for options shown on the label: saves first, then rebuilds the preview from the
        /// saved settings.
        /// </summary>
        private void ChangeLabel(Action<AppSettings> set)
        {
            Change(set);
            RenderPreview();
        }

        private async Task LoadPrinters()
        {
            // Number is taken before the await. For example, if Refresh is clicked during the
            // first load, the first call holds 1 and the second holds 2; when call 1 finishes,
            // listNo is 2 and its result is dropped.
            int no = ++listNo;
            // Spinner appears only before the first list arrives; on refresh the old list stays
            // visible until the new one replaces it.
            if (list == null)
            {
                var loading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 8) };
                loading.Children.Add(new Control { Style = Ui.Style("Spinner"), Width = 16, Height = 16 });
                var text = Ui.Text(L.T("s.printerLoading"), "Sub");
                text.Margin = new Thickness(10, 0, 0, 0);
                loading.Children.Add(text);
                printers.Content = loading;
            }

            var found = await LabelPrinter.List();
            if (no != listNo) return; // yangiroq soʻrov bor
            list = found;
            RenderPrinters();
        }

        private void RenderPrinters()
        {
            // Copies the list so the placeholder inserted below never ends up in the list field
            // itself.
            var found = new List<PrinterInfo>(list ?? new List<PrinterInfo>());
            // A saved name that is not among the found printers is put at the top as an offline
            // entry, so the current choice stays visible and checked. For example, saved "X" with
            // found ["A"] gives ["X" offline, "A"].
            bool missing = S.Printer.Length > 0 && found.All(p => p.Name != S.Printer);
            if (missing) found.Insert(0, new PrinterInfo { Name = S.Printer, Offline = true });

            var block = new StackPanel();
            // "None" choice carries an empty value and is checked when no printer is saved.
            block.Children.Add(Choice(L.T("s.printerNone"), null, null, S.Printer.Length == 0, ""));
            foreach (var printer in found)
            {
                // Missing printers get the missing chip, offline ones the offline chip, and others
                // no chip. The "danger" kind is used only when a note exists.
                string note = missing && printer.Name == S.Printer ? L.T("s.printerMissing")
                    : printer.Offline ? L.T("s.printerOffline") : null;
                block.Children.Add(Choice(printer.Name, note, "danger", printer.Name == S.Printer, printer.Name));
            }
            printers.Content = block;
            // UpdateTest looks in list rather than in this copy, so the placeholder entry can
            // never enable test printing.
            UpdateTest();
        }

        private RadioButton Choice(string name, string note, string noteKind, bool selected, string value)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(new TextBlock
            {
                Text = name,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (note != null)
            {
                var chip = Ui.Chip(note, noteKind ?? "neutral");
                chip.Margin = new Thickness(10, 0, 0, 0);
                chip.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(chip, 1);
                content.Children.Add(chip);
            }

            // All choices share one group name, so checking one unchecks the rest.
            var item = new RadioButton
            {
                Style = Ui.Style("Choice"),
                Content = content,
                GroupName = "printer",
                IsChecked = selected,
                Tag = "printer-" + value
            };
            // Handler is attached after IsChecked is set in the initializer, so building the list
            // raises no save.
            item.Checked += delegate
            {
                // Rechecking the printer that is already saved saves nothing and leaves the
                // guessed flag unchanged.
                if (S.Printer == value) return;
                Change(st => { st.Printer = value; st.PrinterGuessed = true; });
                UpdateTest();
            };
            return item;
        }

        private void UpdateTest()
        {
            var found = list == null ? null : list.FirstOrDefault(p => p.Name == S.Printer);
            // Test printing needs a saved name that matches a fetched printer which is not
            // offline. It stays disabled while list is null.
            test.IsEnabled = S.Printer.Length > 0 && found != null && !found.Offline;
        }

        private void TestPrint()
        {
            // Test chek — real buyurtma emas.
            if (LabelPrinter.Print(LabelData.Sample(), false, 1)) Toasts.Ok(L.F("print.testSent", S.Printer));
        }

        private void RenderPreview()
        {
            // Label is built from sample data and the current settings, wrapped in a white
            // bordered frame.
            var label = LabelView.Build(LabelData.Sample(), S);
            preview.Content = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Ui.Brush("LineStrong"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(0, 6, 0, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = label
            };
        }

        // ---- Sound & app -----------------------------------------------------

        private FrameworkElement SoundSection()
        {
            var volume = Ui.Segments(new[] { Ui.Opt("1", L.T("s.vol1")), Ui.Opt("2", L.T("s.vol2")), Ui.Opt("3", L.T("s.vol3")) },
                S.Volume.ToString(), delegate(string v)
            {
                // Plays the chime at the new level right after saving, so the user hears the
                // choice at once.
                Change(s => s.Volume = int.Parse(v));
                Chime.Play(S.Volume);
            }, "Seg");

            var volumeRow = new StackPanel { Orientation = Orientation.Horizontal };
            volumeRow.Children.Add(volume);
            // Replays the chime at the saved volume without changing any setting.
            var listen = Ui.Button(L.T("s.soundTest"), "Btn", "Volume", delegate { Chime.Play(S.Volume); });
            listen.Margin = new Thickness(10, 0, 0, 0);
            volumeRow.Children.Add(listen);

            return Section(L.T("s.sound"), null,
                Row(L.T("s.soundOn"), null, Switch(L.T("s.soundOn"), S.Sound, v => Change(s => s.Sound = v)), first: true),
                Row(L.T("s.volume"), null, volumeRow),
                Row(L.T("s.repeat"), L.T("s.repeatHint"), Switch(L.T("s.repeat"), S.SoundRepeat, v => Change(s => s.SoundRepeat = v))));
        }

        private FrameworkElement AppSection()
        {
            var lang = Ui.Segments(new[] { Ui.Opt("ru", "Русский"), Ui.Opt("uz", "Oʻzbekcha") },
                L.Lang, delegate (string v) { MainWindow.Instance.SetLang(v); }, "Seg");

            return Section(L.T("s.app"), null,
                Row(L.T("s.autostart"), null, Switch(L.T("s.autostart"), Store.Autostart, v => Store.Autostart = v), first: true),
                Row(L.T("s.tray"), L.T("s.trayHint"), Switch(L.T("s.tray"), S.CloseToTray, v => Change(s => s.CloseToTray = v))),
                Row(L.T("s.fullscreen"), L.T("s.fullscreenHint"), Switch(L.T("s.fullscreen"), MainWindow.Instance.IsFullscreen,
                    v => MainWindow.Instance.SetFullscreen(v))),
                Row(L.T("s.lang"), null, lang));
        }

        /// <summary>
        /// Holds the three server controls and their handlers; ServerSection fills the fields
        /// before attaching the handlers.
        /// </summary>
        private sealed class ServerForm
        {
            public System.Windows.Controls.Button go;
            public System.Windows.Controls.TextBox address;
            public System.Windows.Controls.TextBlock error;

            internal void OnAddressChanged(object s, TextChangedEventArgs e)
            {
                // Compares the normalized address, or the trimmed raw text when normalizing yields
                // null, with the current server. An unchanged address keeps Connect disabled. Any
                // shown error is cleared on each edit.
                string next = Store.NormalizeUrl(address.Text) ?? address.Text.Trim();
                go.IsEnabled = next != Store.Server;
                error.Visibility = Visibility.Collapsed;
                Ui.SetInvalid(address, false);
            }

            internal async void OnConnectClick(object s, RoutedEventArgs e)
            {
                string url = Store.NormalizeUrl(address.Text);
                // Null from NormalizeUrl means the text is not a usable address, so nothing is
                // probed.
                if (url == null)
                {
                    ShowError(L.T("connect.bad"));
                    return;
                }

                // Disabled while probing so repeated clicks cannot start parallel probes; it is
                // re-enabled only on failure.
                go.IsEnabled = false;
                if (!await Api.Probe(url, 8))
                {
                    go.IsEnabled = true;
                    ShowError(L.T("connect.failed"));
                    return;
                }

                // Hub stops before anything changes. The default server is stored as an empty
                // string; token and venue are cleared and saved before Boot, so the reboot starts
                // from the new server without a session.
                Hub.Stop();
                SettingsView.S.ServerUrl = url == Store.DefaultServer ? "" : url;
                Store.Token = "";
                SettingsView.S.VenueId = "";
                Store.Save();
                Api.Token = "";
                // Toast shows only the URL authority, which is the host plus any non-default port.
                Toasts.Ok(L.F("s.serverSaved", new Uri(url).Authority));
                MainWindow.Instance.Boot();
            }

            internal void ShowError(string text)
            {
                error.Text = text;
                error.Visibility = Visibility.Visible;
                // Error text and invalid marking stay until the next edit of the address.
                Ui.SetInvalid(address, true);
            }
        }

        private FrameworkElement ServerSection()
        {
            var form = new ServerForm();
            form.address = new TextBox { Style = Ui.Style("Input"), Text = Store.Server, MaxLength = 200, Tag = "server" };
            form.error = Ui.Text("", "FieldError");
            form.error.Visibility = Visibility.Collapsed;
            form.go = Ui.Button(L.T("connect.go"), "Btn", null, null);
            form.go.Margin = new Thickness(8, 0, 0, 0);
            form.go.IsEnabled = false;
            form.address.TextChanged += form.OnAddressChanged;
            form.go.Click += form.OnConnectClick;

            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(form.address);
            Grid.SetColumn(form.go, 1);
            row.Children.Add(form.go);

            // Hint text is followed by the app version and a closing full stop.
            var hint = Ui.Text(L.T("s.serverHint") + " " + L.F("s.version", Store.Version) + ".", "Sub");
            hint.Margin = new Thickness(0, 8, 0, 12);
            return Section(L.T("s.server"), null, row, form.error, hint);
        }
    }
}
