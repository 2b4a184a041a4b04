/*
 * Shows the sharing service's state in the main window and sends start and stop requests to
 * ServiceProxy.Instance. On load it draws from the values the proxy has already cached, and the
 * handlers then redraw from each change. The serverRunning field is set by every status update and
 * decides both the start/stop button's label and which proxy call a click makes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using NetSparkle;
using ServeToMe_Server;

namespace ServeToMe_App
{
    /// <summary>
    /// The main window. ServiceProxy calls its handlers on the UI thread with each change that the
    /// service sends.
    /// </summary>
    public partial class ServeToMeWindow : Window
    {
        /// <summary>
        /// The last running flag received. A click before any status has arrived reads false and
        /// calls Start.
        /// </summary>
        bool serverRunning;

        public ServeToMeWindow()
        {
            InitializeComponent();
        }

        public Sparkle Sparkle { get; } = new Sparkle();

        /// <summary>
        /// Shows what the proxy already holds; later changes arrive through the handlers below.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The handlers return early on a null argument, so a missing cached status or stream
            // list leaves the window's initial text in place.
            ServerStatusChanged(ServiceProxy.Instance.CachedStatus(), null);
            ServerStreamsChanged(ServiceProxy.Instance.CachedStreams(), null);
            ShowAddress(ServiceProxy.Instance.CachedSetting(HTTPServer.ServerAddress));
        }

        public void ServerStatusChanged(Dictionary<StatusChangeKey, object> status, EventArgs args)
        {
            if (status == null)
                return;

            // Equals on true is false for null or any non-bool value, so such a Running entry
            // shows the server as not running.
            serverRunning = true.Equals(status[StatusChangeKey.Running]);
            string error = status[StatusChangeKey.Error] as string;

            statusLabel.Text = serverRunning ? ServeToMe_App.Resources.Window.Server_status__Running : ServeToMe_App.Resources.Window.Server_status__Not_running;
            errorLabel.Text = error == null ? "" : string.Format(ServeToMe_App.Resources.Window.Server_Error___0_, error);
            startStopButton.Content = serverRunning ? ServeToMe_App.Resources.ServeToMeWindow._127_title : ServeToMe_App.Resources.ServeToMeWindow._232_title;
        }

        public void ServerSettingChanged(Dictionary<SettingChangeKey, object> change, EventArgs args)
        {
            // Changes to other settings are ignored, because only the server address affects what
            // this window shows.
            if ((string)change[SettingChangeKey.SettingKey] == HTTPServer.ServerAddress)
            {
                ShowAddress((string)change[SettingChangeKey.KeyValue]);
            }
        }

        public void ServerStreamsChanged(Dictionary<string, string> streams, EventArgs args)
        {
            if (streams == null)
                return;

            // For example, one stream uses the singular text, while zero or three streams use the
            // plural text with the count filled in.
            string format = streams.Count == 1 ? ServeToMe_App.Resources.Window._1_client : ServeToMe_App.Resources.Window._0__clients;
            clientsCountLabel.Content = string.Format(format, streams.Count);
            // Only the stream descriptions are listed. The stream IDs used as keys are not shown.
            clientsList.ItemsSource = streams.Values.ToList();
        }

        /// <summary>
        /// The address that clients connect to: the server address when one is set, else this
        /// machine's host name.
        /// </summary>
        void ShowAddress(string serverAddress)
        {
            string host = string.IsNullOrEmpty(serverAddress) ? Dns.GetHostName() : serverAddress;
            addressField.Text = string.IsNullOrEmpty(host) ? ServeToMe_App.Resources.ServeToMeWindow._66_title : "http://" + host + ":" + HTTPServer.Port + "/";
        }

        private void startStopButton_Click(object sender, RoutedEventArgs e)
        {
            if (serverRunning)
                ServiceProxy.Instance.Stop();
            else
                ServiceProxy.Instance.Start();
        }

        private void advancedSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the settings window closes. Owner keeps that window above
            // this one.
            new AdvancedSettingsWindow { Owner = this }.ShowDialog();
        }
    }
}
