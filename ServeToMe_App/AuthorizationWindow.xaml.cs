using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServeToMe_App
{
    /// <summary>
    /// Interaction logic for AuthorizationWindow.xaml
    /// </summary>
    public partial class AuthorizationWindow : Window
    {
        public AuthorizationWindow()
        {
            InitializeComponent();
        }
        
        string username, password;
        public string Username { get { return username; } set { username = value; if (password != null) { Password = password; } } }
        bool nonEmptyPassword;
        public string Password { get {
            // We can't return the password!  But we can return a valid password hash that will match ServeToMe-Server.  We always return null when the password isn't there
            // (this allows us to handle the empty password as a special case)
            
            if (password == null) { return null; }
            else { return ServeToMe_Server.AuthorizationCache.HA1String(username, password); } } set { password = value; } }
        /// <summary>
        /// Only has an effect if called before the window loads, because the placeholder is set in
        /// Window_Loaded.
        /// </summary>
        public void SetNonEmptyPassword() { nonEmptyPassword = true; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            usernameField.Text = username;
            if (nonEmptyPassword)
            {
                // It's just placeholder text; if the user presses submit immediately then we need to take it as an empty password though
                passwordField.Password = "xxxxxxxx";
            }
            // Assigning the placeholder fired PasswordChanged and stored it as the password;
            // clearing it here makes Password return null until the user types.
            password = null;
        }

        private void ok(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Removes the placeholder on focus until the user has typed. This fires PasswordChanged
        /// with "", so focusing and then submitting gives the hash of an empty password, not null.
        /// </summary>
        private void passwordField_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (password == null) passwordField.Password = "";
            
        }

        private void usernameField_TextChanged(object sender, TextChangedEventArgs e)
        {
            Username = usernameField.Text;
        }

        private void passwordField_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Password = passwordField.Password;
        }
    }
}
