using System.Threading;
using System.Windows;

namespace ServeToMe_App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static SynchronizationContext uiSyncContext;

        public ServeToMeWindow ServeToMeWindow { get; private set; }

        /// <summary>
        /// Runs the callback on the UI thread without waiting for it.
        /// </summary>
        public static void PostOnUISyncContext(SendOrPostCallback callback)
        {
            uiSyncContext.Post(callback, null);
        }

        /// <summary>
        /// Runs the callback on the UI thread and waits until it has run.
        /// </summary>
        public static void SendOnUISyncContext(SendOrPostCallback callback)
        {
            uiSyncContext.Send(callback, null);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            uiSyncContext = SynchronizationContext.Current;

            ServeToMeWindow = new ServeToMeWindow();
            ServeToMeWindow.Show();
        }

        /// <summary>
        /// The proxy's worker thread would keep the process alive.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ServiceProxy.Instance.Shutdown();
        }
    }
}
