using System;
using System.ServiceModel;

namespace ServeToMe_Server
{
    /// <summary>
    /// Where the service hosts IServerBroadcaster and how clients connect to it: the endpoint is
    /// PipeUriString + "/" + EndpointName.
    /// </summary>
    public static class ServerBroadcasterPipeBinding
    {
        public const string PipeUriString = "net.pipe://localhost/ServeToMe";
        public const string EndpointName = "ServerBroadcaster";

        /// <summary>
        /// A client stays connected for as long as it runs, so an idle session never times out.
        /// </summary>
        public static NetNamedPipeBinding NewBinding()
        {
            return new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue };
        }
    }
}
