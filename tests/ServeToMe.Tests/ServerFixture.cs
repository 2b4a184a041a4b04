/*
 * Hosts a ServerBroadcaster over WCF on a free loopback port with its own data folder, and gives
 * tests a duplex client whose callbacks land in blocking queues. A test builds the fixture and
 * calls Connect with a Listener. It then takes each notification with Listener.Next, which fails
 * after ten seconds with nothing received. Dispose stops the broadcaster, tears down the host and
 * deletes the data folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using ServeToMe_Server;
using Xunit;

// The HTTP server listens on one fixed port, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServeToMe.Tests
{
    /// <summary>
    /// A ServerBroadcaster in a temporary data folder, hosted on net.tcp at 127.0.0.1: Mono's WCF
    /// client has no duplex over named pipes. Clients connect as ServiceProxy does.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture gives each test empty settings, logs and files.
        /// </summary>
        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "ServeToMe.Tests." + Guid.NewGuid());
        public readonly ServerBroadcaster Broadcaster;
        readonly ServiceHost host;
        readonly string address;

        public ServerFixture()
        {
            Broadcaster = new ServerBroadcaster(DataDirectory);
            // Port 0 asks the system for an unused port, whose number is read back and released so
            // the WCF host can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "net.tcp://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/ServeToMe";
            probe.Stop();
            // Passing an instance, not a type, makes the host serve this one broadcaster, the same
            // object tests reach through Broadcaster.
            host = new ServiceHost(Broadcaster);
            host.AddServiceEndpoint(typeof(IServerBroadcaster), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
        }

        public IServerBroadcaster Connect(Listener listener)
        {
            var factory = new DuplexChannelFactory<IServerBroadcaster>(listener, new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
            IServerBroadcaster service = factory.CreateChannel();
            // Registering before returning means later notifications reach this Listener's queues.
            service.RegisterListener();
            return service;
        }

        public void Dispose()
        {
            Broadcaster.Stop();
            // Abort, unlike Close, tears the host down without waiting for client channels to
            // close.
            host.Abort();
            Directory.Delete(DataDirectory, true);
        }
    }

    /// <summary>
    /// Multiple concurrency without the synchronization context lets callbacks run on WCF threads
    /// while the test thread is blocked in Next or in a service call.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Listener : IServerListenerCallback
    {
        public readonly BlockingCollection<Dictionary<StatusChangeKey, object>> Statuses = new BlockingCollection<Dictionary<StatusChangeKey, object>>();
        public readonly BlockingCollection<Dictionary<SettingChangeKey, object>> Settings = new BlockingCollection<Dictionary<SettingChangeKey, object>>();
        public readonly BlockingCollection<Dictionary<string, string>> Streams = new BlockingCollection<Dictionary<string, string>>();
        public readonly BlockingCollection<bool> WillStop = new BlockingCollection<bool>();

        public void ServerStatusChanged(Dictionary<StatusChangeKey, object> status, EventArgs args) => Statuses.Add(status);
        public void ServerSettingChanged(Dictionary<SettingChangeKey, object> change, EventArgs args) => Settings.Add(change);
        public void ServerStreamsChanged(Dictionary<string, string> streams, EventArgs args) => Streams.Add(streams);
        public void ServerWillStop(EventArgs args) => WillStop.Add(true);

        /// <summary>
        /// Waits up to ten seconds for the next item in arrival order and fails the test if none
        /// comes.
        /// </summary>
        public static T Next<T>(BlockingCollection<T> received)
        {
            Assert.True(received.TryTake(out T item, TimeSpan.FromSeconds(10)), "nothing was received");
            return item;
        }
    }
}
