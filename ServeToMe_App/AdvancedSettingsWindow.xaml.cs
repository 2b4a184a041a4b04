/*
 * Lets the user view and change advanced server and app settings. When the window loads,
 * updateControlStates fills the controls from three places: the server's cached settings, the
 * local user settings and the update checker's config. Save stops the server, writes each
 * control's value back, then schedules a one-shot timer that starts the server again. Revert
 * resets the local settings to their declared defaults, turns update checking on and asks the
 * server to revert its own settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServeToMe_App
{
    /// <summary>
    /// Interaction logic for AdvancedSettingsWindow.xaml
    /// </summary>
    public partial class AdvancedSettingsWindow : Window
    {
        public AdvancedSettingsWindow()
        {
            InitializeComponent();
            
        }

        void updateControlStates()
        {
            // If any read throws, for example when Convert.ToBoolean meets a cached string that is
            // neither "True" nor "False", the window closes instead of showing partly filled
            // controls.
            try
            {
                upnpCheckbox.IsChecked = Convert.ToBoolean(ServiceProxy.Instance.CachedSetting(ServeToMe_Server.HTTPServer.MapPorts));
                verificationCheckbox.IsChecked = AppSettings.Default.VerificationDisabled;
                enableAutomaticUpdateCheckbox.IsChecked = ((App)App.Current).ServeToMeWindow.Sparkle.GetApplicationConfig().CheckForUpdate;
                disableFontCacheCheckbox.IsChecked = Convert.ToBoolean(ServiceProxy.Instance.CachedSetting(ServeToMe_Server.HTTPServer.DisableFontConfig));
                metadataCheckbox.IsChecked = Convert.ToBoolean(ServiceProxy.Instance.CachedSetting(ServeToMe_Server.HTTPServer.DisableMetadata));
                // Text fields take the cached strings as they are, with no checking.
                tempDirectoryField.Text = ServiceProxy.Instance.CachedSetting(ServeToMe_Server.StreamManager.TemporaryDirectory);
                adapterAddressField.Text = ServiceProxy.Instance.CachedSetting(ServeToMe_Server.HTTPServer.ServerAddress);
            }
            catch
            {
                Close();
            }
              
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            updateControlStates();
        }



        private void revert_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(ServeToMe_App.Resources.Window.Clear_all_of_ServeToMe_s_settings_and_revert_the_application_to_the_default_state_, ServeToMe_App.Resources.Window.Clear_Settings, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // DefaultValue here is the string "False" declared on the setting, so
                // Convert.ToBoolean yields false.
                AppSettings.Default.VerificationDisabled = Convert.ToBoolean(AppSettings.Default.Properties["VerificationDisabled"].DefaultValue);
                AppSettings.Default.BonjourWarningShown = Convert.ToBoolean(AppSettings.Default.Properties["BonjourWarningShown"].DefaultValue);
                AppSettings.Default.Save();

                ((App)App.Current).ServeToMeWindow.Sparkle.GetApplicationConfig().SetCheckForUpdate(true);
                
                ServiceProxy.Instance.RevertAllSettings();
                updateControlStates();
            }
            Close();
        }
        // Holds the restart timer, so that it is not collected before it fires.
        static System.Threading.Timer startTimer;
        /// <summary>
        /// Runs on a thread-pool thread, after the window has already closed.
        /// </summary>
        public void StartTimerFired(object context)
        {
            ServiceProxy.Instance.Start();
        }
        private void save_Click(object sender, RoutedEventArgs e)
        {
            // The server is stopped before its settings are written, so the new values are picked
            // up when it starts again.
            ServiceProxy.Instance.Stop();

            
                ((App)App.Current).ServeToMeWindow.Sparkle.GetApplicationConfig().SetCheckForUpdate(enableAutomaticUpdateCheckbox.IsChecked == true);

                AppSettings.Default.VerificationDisabled = verificationCheckbox.IsChecked == true;
                AppSettings.Default.Save();

                // IsChecked == true maps an indeterminate (null) checkbox to false.
                // Convert.ToString stores "True" or "False", which is the form Convert.ToBoolean
                // parses back in updateControlStates.
                ServiceProxy.Instance.SetSetting(ServeToMe_Server.HTTPServer.MapPorts, Convert.ToString(upnpCheckbox.IsChecked == true));
                
                ServiceProxy.Instance.SetSetting(ServeToMe_Server.HTTPServer.DisableFontConfig, Convert.ToString(disableFontCacheCheckbox.IsChecked == true));
            ServiceProxy.Instance.SetSetting(ServeToMe_Server.HTTPServer.DisableMetadata, Convert.ToString(metadataCheckbox.IsChecked == true));

            ServiceProxy.Instance.SetSetting(ServeToMe_Server.StreamManager.TemporaryDirectory, tempDirectoryField.Text);
            ServiceProxy.Instance.SetSetting(ServeToMe_Server.HTTPServer.ServerAddress, adapterAddressField.Text);

            // A due time of 2000 ms with an infinite period makes the timer fire once, two seconds
            // after Save.
            startTimer = new System.Threading.Timer(StartTimerFired, null, 2000, System.Threading.Timeout.Infinite);
            Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
