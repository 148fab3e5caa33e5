/*
 * Shows the message thread of one booking code in a dialog card and lets the venue write to the
 * customer through the platform, whose number stays hidden. The thread loads when the card opens;
 * a sent message comes back from the server, joins the thread, and the thread is drawn again. A
 * closed thread, or a customer who booked from a browser, shows why nothing can be sent in place
 * of the box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Galvaria
{
    public static class MessagesDialog
    {
        public static void Open(Visit v) => Dialogs.Show<bool>(close => Build(v.Code, close), false, 480);

        static FrameworkElement Build(string code, Action<bool> close)
        {
            var messages = new List<Dictionary<string, object>>();
            var path = "/api/business/orders/by-code/" + code + "/messages";
            var panel = new StackPanel();
            panel.Children.Add(Ui.Text(L.F("msg.title", code), "H2"));
            var hint = Ui.Text(L.T("msg.hint"), "Sub");
            hint.Margin = new Thickness(0, 6, 0, 14);
            panel.Children.Add(hint);
            var thread = new ContentControl { Focusable = false };
            panel.Children.Add(thread);
            // The note and the box stay hidden until the thread says which of the two applies.
            var note = Ui.Text("", "Sub");
            note.Margin = new Thickness(0, 12, 0, 0);
            note.Visibility = Visibility.Collapsed;
            panel.Children.Add(note);
            var box = new TextBox { Style = Ui.Style("InputArea"), MinHeight = 64, MaxLength = 1000, Tag = "message",
                                    Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
            Ui.SetHint(box, L.T("msg.ph"));
            panel.Children.Add(box);
            var send = Ui.Button(L.T("msg.send"), "BtnPrimary");
            send.IsEnabled = false;
            send.Visibility = Visibility.Collapsed;
            send.Tag = "send";
            // As with a cancel reason, a blank text never reaches the server.
            box.TextChanged += (s, e) => send.IsEnabled = box.Text.Trim().Length > 0;
            panel.Children.Add(Dialogs.Buttons(Ui.Button(L.T("close"), "Btn", null, () => close(false)), send));

            // Oldest first, the newest in view at the bottom.
            void Draw()
            {
                if (messages.Count == 0) { thread.Content = Ui.Text(L.T("msg.empty"), "Sub"); return; }
                var list = new StackPanel();
                foreach (var m in messages) list.Children.Add(Bubble(m));
                var view = Ui.Scroll(list);
                view.MaxHeight = 280;
                thread.Content = view;
                view.ScrollToEnd();
            }

            async Task Load()
            {
                thread.Content = Ui.Loading();
                try
                {
                    var r = J.Obj(await Api.Get(path));
                    messages = J.Arr(J.Get(r, "messages")).Select(J.Obj).ToList();
                    var why = J.Bool(r, "closed") ? "msg.closed" : !J.Bool(r, "reachable") ? "msg.unreachable" : null;
                    note.Text = why == null ? "" : L.T(why);
                    note.Visibility = why == null ? Visibility.Collapsed : Visibility.Visible;
                    box.Visibility = send.Visibility = why == null ? Visibility.Visible : Visibility.Collapsed;
                    Draw();
                    if (why == null) box.Focus();
                }
                catch (Exception e) { thread.Content = Ui.LoadError(e, () => Load()); }
            }

            async Task Send()
            {
                var text = box.Text.Trim();
                if (text.Length == 0) return;
                send.IsEnabled = false;
                try
                {
                    messages.Add(J.Obj(await Api.Post(path, new Dictionary<string, object> { ["text"] = text })));
                    box.Text = "";
                    Draw();
                }
                catch (Exception e)
                {
                    send.IsEnabled = true;
                    Toasts.Error(e);
                }
            }

            send.Click += (s, e) => Send();
            Load();
            return panel;
        }

        // The venue's messages lean right on the accent tint, the customer's left; a blocked one
        // says that it never went out.
        static FrameworkElement Bubble(Dictionary<string, object> m)
        {
            var venue = J.Str(m, "from") == "venue";
            var s = new StackPanel();
            s.Children.Add(Ui.Text(L.T(venue ? "msg.venue" : "msg.customer") + " · " + Fmt.Hm(J.Time(m, "at")), "Sub"));
            var text = Ui.Text(J.Str(m, "text"), 14, FontWeights.Normal);
            text.Margin = new Thickness(0, 2, 0, 0);
            s.Children.Add(text);
            if (J.Bool(m, "blocked"))
            {
                var blocked = Ui.Text(L.T("msg.blocked"), "Sub");
                blocked.Foreground = Ui.Brush("Danger");
                blocked.Margin = new Thickness(0, 4, 0, 0);
                s.Children.Add(blocked);
            }
            return new Border
            {
                Background = Ui.Brush(venue ? "AccentSoft" : "Surface2"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 9),
                Margin = new Thickness(venue ? 40 : 0, 0, venue ? 0 : 40, 8),
                Child = s,
            };
        }
    }
}
