/*
 * The sign-in screen, built in code inside AuthScene like ConnectView: a phone field, a password
 * field whose PasswordBox has a plain TextBox twin for the show/hide button, the remember switch,
 * the forgotten-password note and the submit button. A successful sign-in keeps the token in Api
 * (and in Store when Remember is on) and hands the user to MainWindow.Instance.SignedIn. A session
 * that expired arrives here with its notice already shown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Galvaria
{
    /// <summary>Sign-in: phone and password, in the auth card.</summary>
    public class LoginView : UserControl
    {
        readonly TextBox phone, plain;
        readonly PasswordBox password;
        readonly LgField phoneField, passwordField;
        readonly Button eye, go;
        readonly TextBlock error = new TextBlock();
        readonly Border errorBox;
        /// <summary>
        /// Kept only so Clone can rebuild the same state.
        /// </summary>
        readonly bool expired;

        /// <summary>
        /// expired shows login.expired in the note. Clone passes the typed values and appear false.
        /// </summary>
        public LoginView(bool expired = false, string phoneText = "", string passwordText = "", bool appear = true)
        {
            this.expired = expired;
            var col = new StackPanel();
            col.Children.Add(AuthScene.Title(L.T("lg.title")));
            col.Children.Add(AuthScene.Sub(L.T("lg.sub")));

            phone = new TextBox { Style = Ui.Style("LgInput"), Text = phoneText, MaxLength = 20, Tag = "phone" };
            phoneField = new LgField("Phone", L.T("lg.phone"), true, phone) { Empty = phone.Text.Length == 0 };
            phone.TextChanged += (s, e) => phoneField.Empty = phone.Text.Length == 0;
            col.Children.Add(phoneField);

            // The two twins keep each other's text; only one is visible at a time.
            password = new PasswordBox { Style = Ui.Style("LgInput"), MaxLength = 100, Tag = "password" };
            plain = new TextBox { Style = Ui.Style("LgInput"), MaxLength = 100, Tag = "password-plain", Visibility = Visibility.Collapsed };
            passwordField = new LgField("Lock", L.T("lg.password"), false, password, plain);
            password.PasswordChanged += (s, e) =>
            {
                if (plain.Text != password.Password) plain.Text = password.Password;
                passwordField.Empty = password.Password.Length == 0;
            };
            plain.TextChanged += (s, e) => { if (password.Password != plain.Text) password.Password = plain.Text; };
            password.Password = passwordText;
            passwordField.Empty = passwordText.Length == 0;
            eye = Ui.IconButton("Eye", L.T("lg.show"), () => Reveal(plain.Visibility != Visibility.Visible));
            passwordField.AddRight(eye);
            col.Children.Add(passwordField);

            var remember = new CheckBox { Content = L.T("lg.remember"), IsChecked = Store.Current.Remember, FontSize = 19,
                Foreground = Ui.Brush("LgInk"), VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 22, 0, 0), Tag = "remember" };
            // Saved with the token on the next sign-in.
            remember.Click += (s, e) => Store.Current.Remember = remember.IsChecked == true;
            col.Children.Add(remember);

            // A forgotten password is reset by someone else; the link only says by whom.
            var forgotNote = AuthScene.Note(new TextBlock { Text = L.T("lg.forgotNote") }, false);
            forgotNote.Visibility = Visibility.Collapsed;
            var forgot = Ui.Button(L.T("lg.forgot"), "BtnGhost", null, () => forgotNote.Visibility = Visibility.Visible);
            forgot.HorizontalAlignment = HorizontalAlignment.Left;
            forgot.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(forgot);
            col.Children.Add(forgotNote);

            errorBox = AuthScene.Note(error, true);
            errorBox.Visibility = Visibility.Collapsed;
            col.Children.Add(errorBox);
            if (expired) ShowError(L.T("login.expired"));

            go = AuthScene.Submit(L.T("login.go"));
            go.Click += (s, e) => Submit();
            col.Children.Add(go);

            Content = new AuthScene(col, appear);
            Loaded += (s, e) => { if (phone.Text.Length == 0) phone.Focus(); else password.Focus(); };
        }

        /// <summary>Redraw the same screen in place (locale changed), keeping what was typed.</summary>
        public LoginView Clone()
        {
            return new LoginView(expired, phone.Text, password.Password, false);
        }

        /// <summary>
        /// Swaps the visible twin; the button's icon and label follow.
        /// </summary>
        void Reveal(bool show)
        {
            plain.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            password.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            var label = L.T(show ? "lg.hide" : "lg.show");
            Ui.SetIcon(eye, Ui.Geo(show ? "EyeOff" : "Eye"));
            eye.ToolTip = label;
            AutomationProperties.SetName(eye, label);
            if (show) { plain.Focus(); plain.CaretIndex = plain.Text.Length; }
            else password.Focus();
        }

        void ShowError(string text)
        {
            error.Text = text; errorBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// An empty field is marked and nothing is sent. While the call runs the button shows the
        /// spinner; a failure puts the button back and the reason in the note.
        /// </summary>
        async void Submit()
        {
            string ph = phone.Text.Trim(), pw = password.Password;
            phoneField.Invalid = ph.Length == 0;
            passwordField.Invalid = pw.Length == 0;
            if (ph.Length == 0) { phone.Focus(); return; }
            if (pw.Length == 0) { (plain.IsVisible ? (Control)plain : password).Focus(); return; }

            AuthLayout.Busy(go, true, L.T("login.go"));
            try
            {
                // The saved branch may be another user's, so the sign-in goes without one and the
                // user's own venue becomes the chosen one.
                Api.VenueId = "";
                var o = J.Obj(await Api.Post("/api/auth/login",
                    new Dictionary<string, object> { ["phone"] = ph, ["password"] = pw }));
                var token = o.Str("token");
                var user = User.From(o.Get("user"));
                Api.Token = token;
                Api.VenueId = Store.Current.VenueId = user.Venue?.Id ?? "";
                // Without Remember the token stays for this run only.
                Store.Token = Store.Current.Remember ? token : "";
                Store.Save();
                MainWindow.Instance.SignedIn(user);
            }
            catch (Exception e)
            {
                go.IsEnabled = true;
                AuthScene.SubmitText(go, L.T("login.go"));
                ShowError(L.Err(e));
            }
        }
    }
}
