/*
 * Implements the control operations by passing each one on: settings go to ServerSettings, sharing
 * to HTTPServer, streams to StreamManager and UNC access to PathHandling. Clients add their
 * callback channel with RegisterListener, and Broadcast then pushes status, setting and stream
 * changes to them. HTTPServer gets this object, and StreamManager gets a callback into it, so
 * their changes also flow out through Broadcast. WCF may call in on many threads at once, so each
 * shared collection is locked on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;

namespace ServeToMe_Server
{
    /// <summary>
    /// The one object behind IServerBroadcaster. It keeps the settings and the log in its data
    /// folder, runs the HTTP server and the streams, and sends each change to every listener.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServerBroadcaster : IServerBroadcaster
    {
        /// <summary>
        /// These are the callback channels of registered clients. They are read and changed only
        /// under their own lock.
        /// </summary>
        readonly List<IServerListenerCallback> listeners = new List<IServerListenerCallback>();
        /// <summary>
        /// Credentials are kept per UNC server path, and lookups ignore case.
        /// </summary>
        readonly Dictionary<string, NetworkCredential> uncCredentials = new Dictionary<string, NetworkCredential>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This string instance also serves as the lock that serializes appends to the log.
        /// </summary>
        readonly string logFilePath;
        readonly HTTPServer httpServer;

        public ServerSettings Settings { get; }
        public StreamManager StreamManager { get; }

        public ServerBroadcaster(string dataDirectory)
        {
            Directory.CreateDirectory(dataDirectory);
            logFilePath = Path.Combine(dataDirectory, "ServeToMe.log");
            Settings = new ServerSettings(Path.Combine(dataDirectory, "Settings.json"));
            // Each stream change sends the full current stream list to every listener.
            StreamManager = new StreamManager(() => Broadcast(listener => listener.ServerStreamsChanged(Streams(), null)));
            // HTTPServer keeps this object to reach Settings, StreamManager, Log and
            // StatusChanged.
            httpServer = new HTTPServer(this);
        }

        public void Log(string message)
        {
            lock (logFilePath)
            {
                // The "s" format puts a sortable local timestamp before each message.
                File.AppendAllText(logFilePath, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Sends to every listener; one whose call fails is dropped.
        /// </summary>
        public void Broadcast(Action<IServerListenerCallback> send)
        {
            // The lock is held for the whole pass, so listeners receive changes one at a time and
            // RegisterListener waits until the pass ends.
            lock (listeners)
            {
                // RemoveAll sends and prunes in a single pass. The predicate returns true, which
                // removes the listener, only when its send threw.
                listeners.RemoveAll(listener =>
                {
                    try
                    {
                        send(listener);
                        return false;
                    }
                    catch (Exception e)
                    {
                        Log("Dropped a listener: " + e.Message);
                        return true;
                    }
                });
            }
        }

        public void StatusChanged()
        {
            // ServerStatus is read again inside the lambda, once for each listener.
            Broadcast(listener => listener.ServerStatusChanged(ServerStatus(), null));
        }

        public void RegisterListener()
        {
            lock (listeners)
            {
                // This works only inside a WCF call, where OperationContext.Current is set. A
                // client that registers twice is added twice and receives each change twice.
                listeners.Add(OperationContext.Current.GetCallbackChannel<IServerListenerCallback>());
            }
        }

        public Dictionary<string, string> AllSettings()
        {
            return Settings.All();
        }

        public void SetSetting(string key, string value)
        {
            Settings[key] = value;
            // The setting is saved before the broadcast, so a listener that then calls AllSettings
            // sees the new value.
            SendSettingChanged(key, value, false);
        }

        public void RevertAllSettings()
        {
            // After reverting, every setting, changed or not, is sent with RevertedSettings set to
            // true.
            Settings.Revert();
            foreach (var pair in Settings.All())
            {
                SendSettingChanged(pair.Key, pair.Value, true);
            }
        }

        void SendSettingChanged(string key, string value, bool reverted)
        {
            // KeyValue and NewValue carry the same value.
            var change = new Dictionary<SettingChangeKey, object>
            {
                [SettingChangeKey.SettingKey] = key,
                [SettingChangeKey.KeyValue] = value,
                [SettingChangeKey.RevertedSettings] = reverted,
                [SettingChangeKey.NewValue] = value,
            };
            Broadcast(listener => listener.ServerSettingChanged(change, null));
        }

        public void Start()
        {
            httpServer.Start();
        }

        public void Stop()
        {
            httpServer.Stop();
        }

        /// <summary>
        /// Tells every listener that the service stops, then stops sharing.
        /// </summary>
        public void ServiceStopping()
        {
            Broadcast(listener => listener.ServerWillStop(null));
            // Listeners get ServerWillStop first, and the status change that Stop broadcasts
            // follows it.
            Stop();
        }

        public Dictionary<StatusChangeKey, object> ServerStatus()
        {
            return httpServer.Status();
        }

        public Dictionary<string, string> Streams()
        {
            return StreamManager.All();
        }

        public void DeleteStreamWithID(string streamID)
        {
            StreamManager.Delete(streamID);
        }

        public void DeleteAllStreams()
        {
            StreamManager.DeleteAll();
        }

        /// <summary>
        /// An unreachable path is tried again after connecting with the credentials kept for its
        /// server.
        /// </summary>
        public int VerifyCredentialsForUNCPath(string path)
        {
            // For example, if \\nas\media\films is unreachable, a kept entry for \\nas\media
            // matches by prefix, the service connects with it, and the path is checked again.
            if (Reachable(path))
                return 0;

            KeyValuePair<string, NetworkCredential> saved;
            lock (uncCredentials)
            {
                // The first entry whose key prefixes the path is used. When server paths overlap,
                // the dictionary's order decides which one.
                saved = uncCredentials.FirstOrDefault(pair => path.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase));
            }
            // When nothing matches, FirstOrDefault yields the default pair, whose Value is null.
            if (saved.Value == null)
                return PathHandling.ERROR_BAD_NETPATH;

            int result = PathHandling.ConnectToUNCServer(saved.Key, saved.Value);
            // A connection that succeeds but still cannot reach the path gives ERROR_BAD_NETPATH.
            // A failed connection returns its own code.
            return result == 0 && !Reachable(path) ? PathHandling.ERROR_BAD_NETPATH : result;
        }

        static bool Reachable(string path)
        {
            return Directory.Exists(path) || File.Exists(path);
        }

        public void SetCredentialsForUNCPath(string serverUNCPath, string username, string password, string domain)
        {
            var credential = new NetworkCredential(username, password, domain);
            lock (uncCredentials)
            {
                // A new credential replaces any kept for the same server path, regardless of case.
                uncCredentials[serverUNCPath] = credential;
            }
            // The connection's result code is only logged, and the method returns nothing.
            Log("Connecting to " + serverUNCPath + ": " + PathHandling.ConnectToUNCServer(serverUNCPath, credential));
        }

        public string LogFileLocation()
        {
            return logFilePath;
        }
    }
}
