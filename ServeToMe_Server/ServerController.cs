using System;
using System.IO;
using System.ServiceModel;

namespace ServeToMe_Server
{
    /// <summary>
    /// What the service does when it starts and stops. The settings and the log live in a
    /// ServeToMe folder under the common application data folder.
    /// </summary>
    public static class ServerController
    {
        public const string ServeToMeServiceName = "ServeToMe";

        static ServerBroadcaster broadcaster;
        static ServiceHost host;

        public static string DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ServeToMe"); }
        }

        /// <summary>
        /// Hosts the control service on the named pipe and starts sharing.
        /// </summary>
        public static void OnStart()
        {
            broadcaster = new ServerBroadcaster(DataDirectory);
            broadcaster.Log("Service starting");
            host = new ServiceHost(broadcaster, new Uri(ServerBroadcasterPipeBinding.PipeUriString));
            host.AddServiceEndpoint(typeof(IServerBroadcaster), ServerBroadcasterPipeBinding.NewBinding(), ServerBroadcasterPipeBinding.EndpointName);
            host.Open();
            broadcaster.Start();
        }

        /// <summary>
        /// Tells every listener that the service stops, stops sharing and closes the host.
        /// </summary>
        public static void OnStop()
        {
            broadcaster.ServiceStopping();
            host.Close();
            broadcaster.Log("Service stopped");
        }
    }
}
