/*
 * Drives a ServerBroadcaster through its WCF contract and over plain HTTP to check settings
 * persistence, folder sharing, stream tracking, listener handling, credential lookups and logging.
 * Most tests build a ServerFixture, connect a Listener and read its queued notifications in order
 * with Listener.Next. HTTP requests go to the fixed HTTPServer.Port on localhost, so the tests
 * rely on the assembly-wide setting that runs them one at a time. The last test instead starts and
 * stops the whole service through ServerController.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using JsonFx.Json;
using ServeToMe_Server;
using Xunit;

namespace ServeToMe.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Shared folders appear under this root by their position in the shared list, so the first
        /// one is served under /0/.
        /// </summary>
        static readonly string Root = "http://localhost:" + HTTPServer.Port + "/";

        /// <summary>
        /// WebClient throws on any non-success status, so the status is read from the response
        /// attached to the exception.
        /// </summary>
        static HttpStatusCode StatusOf(string url)
        {
            var error = Assert.Throws<WebException>(() => new WebClient().DownloadString(url));
            return ((HttpWebResponse)error.Response).StatusCode;
        }

        [Fact]
        public void SettingsAreSavedAndEachChangeIsSentToListeners()
        {
            using (var server = new ServerFixture())
            {
                var listener = new Listener();
                IServerBroadcaster service = server.Connect(listener);
                // A fresh data folder starts with NeedUserLocations stored as the string True.
                Assert.Equal("True", service.AllSettings()[SharedFolders.NeedUserLocations]);

                service.SetSetting(HTTPServer.ServerAddress, "localhost");
                // One SetSetting sends one change to listeners, carrying the key, its values and
                // whether a revert caused it.
                var change = Listener.Next(listener.Settings);
                Assert.Equal(HTTPServer.ServerAddress, change[SettingChangeKey.SettingKey]);
                Assert.Equal("localhost", change[SettingChangeKey.KeyValue]);
                Assert.Equal("localhost", change[SettingChangeKey.NewValue]);
                Assert.Equal(false, change[SettingChangeKey.RevertedSettings]);
                // A second broadcaster on the same folder reads the settings from disk, which
                // shows the change was saved and not only held in memory.
                Assert.Equal("localhost", new ServerBroadcaster(server.DataDirectory).AllSettings()[HTTPServer.ServerAddress]);

                service.RevertAllSettings();
                // RevertAllSettings sends one change per setting, so as many are taken as
                // AllSettings reports and only the ServerAddress change is kept; the order of the
                // rest does not matter.
                var reverted = Enumerable.Range(0, service.AllSettings().Count).Select(i => Listener.Next(listener.Settings))
                    .Single(c => (string)c[SettingChangeKey.SettingKey] == HTTPServer.ServerAddress);
                // Reverting leaves ServerAddress empty, the same value a fresh broadcaster then
                // reads from disk.
                Assert.Equal("", reverted[SettingChangeKey.KeyValue]);
                Assert.Equal(true, reverted[SettingChangeKey.RevertedSettings]);
                Assert.Equal("", new ServerBroadcaster(server.DataDirectory).AllSettings()[HTTPServer.ServerAddress]);
            }
        }

        [Fact]
        public void SharingServesTheSharedFoldersAndNothingElse()
        {
            using (var server = new ServerFixture())
            {
                var listener = new Listener();
                IServerBroadcaster service = server.Connect(listener);
                // Videos is shared, while secret.txt sits in its parent folder, outside any share.
                string shared = Path.Combine(server.DataDirectory, "Videos");
                Directory.CreateDirectory(Path.Combine(shared, "Series"));
                File.WriteAllText(Path.Combine(shared, "movie.mp4"), "frames");
                File.WriteAllText(Path.Combine(server.DataDirectory, "secret.txt"), "hidden");
                // SharedFolderPaths is stored as a JSON array of paths.
                service.SetSetting(SharedFolders.SharedFolderPaths, JsonWriter.Serialize(new[] { shared }));

                service.Start();
                // Start answers with a status change: Running true and no Error.
                var status = Listener.Next(listener.Statuses);
                Assert.Equal(true, status[StatusChangeKey.Running]);
                Assert.Null(status[StatusChangeKey.Error]);

                var web = new WebClient();
                // The root returns the stored JSON of shared paths; a folder lists its entries by
                // name, with a trailing slash marking a subfolder.
                Assert.Equal(JsonWriter.Serialize(new[] { shared }), web.DownloadString(Root));
                Assert.Equal("[\"Series/\",\"movie.mp4\"]", web.DownloadString(Root + "0/"));
                Assert.Equal("frames", web.DownloadString(Root + "0/movie.mp4"));
                // An absolute path appended after the folder index must not reach outside the
                // share, so the server answers Forbidden.
                Assert.Equal(HttpStatusCode.Forbidden, StatusOf(Root + "0/" + Path.Combine(server.DataDirectory, "secret.txt")));
                // With one shared folder there is no index 1, and an unknown name inside a share
                // also gives NotFound.
                Assert.Equal(HttpStatusCode.NotFound, StatusOf(Root + "1/"));
                Assert.Equal(HttpStatusCode.NotFound, StatusOf(Root + "0/missing.mp4"));

                // The service does not see the user's mapped drives: Z: is read through its UNC path.
                service.SetSetting(SharedFolders.DriveLetterToUNCServerMappings, JsonWriter.Serialize(new Dictionary<string, string> { ["Z:"] = server.DataDirectory }));
                // With Z: mapped to the data folder, Z:/Videos resolves to the same Videos folder,
                // so the same URL still serves the file.
                service.SetSetting(SharedFolders.SharedFolderPaths, JsonWriter.Serialize(new[] { "Z:/Videos" }));
                Assert.Equal("frames", web.DownloadString(Root + "0/movie.mp4"));

                service.Stop();
                Assert.Equal(false, Listener.Next(listener.Statuses)[StatusChangeKey.Running]);
                // Once stopped, nothing answers on the port, so any request fails.
                Assert.Throws<WebException>(() => web.DownloadString(Root));
            }
        }

        [Fact]
        public void APostWithNoLengthIsDroppedAndSharingGoesOn()
        {
            using (var server = new ServerFixture())
            {
                IServerBroadcaster service = server.Connect(new Listener());
                File.WriteAllText(Path.Combine(server.DataDirectory, "song.mp3"), "notes");
                service.SetSetting(SharedFolders.SharedFolderPaths, JsonWriter.Serialize(new[] { server.DataDirectory }));
                service.Start();

                using (var client = new TcpClient("localhost", HTTPServer.Port))
                {
                    var stream = client.GetStream();
                    // A POST with no Content-Length header, which the server answers with 411
                    // Length Required.
                    byte[] request = Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nHost: localhost\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    Assert.StartsWith("HTTP/1.1 411", new StreamReader(stream).ReadLine());
                }
                // The pause gives the server time to write the failure to its log before the file
                // is read.
                Thread.Sleep(500);
                Assert.Contains("A request failed: ", File.ReadAllText(service.LogFileLocation()));
                // The bad request must not have stopped sharing: an ordinary GET still works.
                Assert.Equal("notes", new WebClient().DownloadString(Root + "0/song.mp3"));
            }
        }

        [Fact]
        public void AnAddressThatCannotBeListenedOnLeavesTheServerStoppedWithTheError()
        {
            using (var server = new ServerFixture())
            {
                var listener = new Listener();
                IServerBroadcaster service = server.Connect(listener);
                // An address this machine does not own, so the HTTP listener cannot bind to it.
                service.SetSetting(HTTPServer.ServerAddress, "192.0.2.1");

                service.Start();
                var status = Listener.Next(listener.Statuses);
                Assert.Equal(false, status[StatusChangeKey.Running]);
                Assert.NotNull(status[StatusChangeKey.Error]);
                // The error sent to listeners is the same one ServerStatus reports afterwards.
                Assert.Equal(status[StatusChangeKey.Error], service.ServerStatus()[StatusChangeKey.Error]);
            }
        }

        [Fact]
        public void ServingAFileOpensAStreamUntilItIsDeleted()
        {
            using (var server = new ServerFixture())
            {
                var listener = new Listener();
                IServerBroadcaster service = server.Connect(listener);
                File.WriteAllText(Path.Combine(server.DataDirectory, "song.mp3"), "notes");
                service.SetSetting(SharedFolders.SharedFolderPaths, JsonWriter.Serialize(new[] { server.DataDirectory }));
                service.Start();

                // Each download opens a stream and each open sends the whole stream list, so the
                // first notification holds one entry and the second two.
                new WebClient().DownloadString(Root + "0/song.mp3");
                new WebClient().DownloadString(Root + "0/song.mp3");
                Assert.Single(Listener.Next(listener.Streams));
                var streams = Listener.Next(listener.Streams);
                Assert.Equal(2, streams.Count);
                // Only the end of the description, a colon, a space and the file name, is checked.
                Assert.EndsWith(": song.mp3", streams.Values.First());

                // Deleting one id sends the list without it; DeleteAllStreams then sends an empty
                // list, and Streams on the service agrees.
                service.DeleteStreamWithID(streams.Keys.First());
                Assert.Equal(new[] { streams.Keys.Last() }, Listener.Next(listener.Streams).Keys);
                service.DeleteAllStreams();
                Assert.Empty(Listener.Next(listener.Streams));
                Assert.Empty(service.Streams());
            }
        }

        [Fact]
        public void StoppingTheServiceTellsEveryListenerAndADeadOneIsDropped()
        {
            using (var server = new ServerFixture())
            {
                var gone = new Listener();
                ((ICommunicationObject)server.Connect(gone)).Abort();
                var listener = new Listener();
                IServerBroadcaster service = server.Connect(listener);

                string log = service.LogFileLocation();
                // Each SetSetting makes the server notify every listener; the loop repeats it
                // until the log shows the dead one was dropped, and fails after 50 tries.
                for (int i = 0; !File.Exists(log) || !File.ReadAllText(log).Contains("Dropped a listener"); i++)
                {
                    Assert.True(i < 50, "the dead listener was never dropped");
                    service.SetSetting(HTTPServer.MapPorts, "True");
                }
                // ServiceStopping is called on the broadcaster itself, not through the channel.
                server.Broadcaster.ServiceStopping();
                Assert.True(Listener.Next(listener.WillStop));
                // The dropped listener gets nothing, so its queue is checked without waiting.
                Assert.Empty(gone.WillStop);
            }
        }

        [Fact]
        public void AnUnreachablePathIsTriedWithTheCredentialsKeptForItsServer()
        {
            using (var server = new ServerFixture())
            {
                IServerBroadcaster service = server.Connect(new Listener());
                // An existing local folder gives 0, while a server name that cannot be reached
                // gives ERROR_BAD_NETPATH.
                Assert.Equal(0, service.VerifyCredentialsForUNCPath(server.DataDirectory));
                Assert.Equal(PathHandling.ERROR_BAD_NETPATH, service.VerifyCredentialsForUNCPath(@"\\nas\media\Movies"));

                // Windows networking is missing here, so the kept credentials lead to no connection.
                service.SetCredentialsForUNCPath(@"\\nas\media", "user", "secret", "HOME");
                // The path differs in letter case from the stored share and adds a subfolder, yet
                // the kept credentials are still found and tried, so the result becomes
                // ERROR_NO_NETWORK instead of ERROR_BAD_NETPATH.
                Assert.Equal(PathHandling.ERROR_NO_NETWORK, service.VerifyCredentialsForUNCPath(@"\\NAS\media\Movies"));
            }
        }

        [Fact]
        public void TheLogFileHoldsWhatTheServerDid()
        {
            using (var server = new ServerFixture())
            {
                IServerBroadcaster service = server.Connect(new Listener());
                // The start, the request at the root and the stop each leave a line the assertions
                // below look for.
                service.Start();
                new WebClient().DownloadString(Root);
                service.Stop();

                string log = File.ReadAllText(service.LogFileLocation());
                // The listener prefix uses +, which takes any host name on that port.
                Assert.Contains("Sharing on http://+:" + HTTPServer.Port + "/", log);
                Assert.Contains(" GET / 200", log);
                Assert.Contains("Sharing stopped", log);
            }
        }

        [Fact]
        public void TheDigestHA1IsTheHexMD5OfUserRealmAndPassword()
        {
            // The result is compared as lowercase hex text.
            Assert.Equal("b94cda2c98b922f221cf0a224a1e06c7", AuthorizationCache.HA1String("Mufasa", "Circle Of Life"));
        }

        [Fact]
        public void TheUsersDefaultFoldersAsTheAppWritesThemAreWhatTheServerShares()
        {
            using (var server = new ServerFixture())
            {
                IServerBroadcaster service = server.Connect(new Listener());
                // Both settings are written as JSON, the form SharedFolders reads them back in.
                service.SetSetting(SharedFolders.SharedFolderPaths, JsonWriter.Serialize(SharedFolders.DefaultFolderPaths));
                service.SetSetting(SharedFolders.DriveLetterToUNCServerMappings, JsonWriter.Serialize(PathHandling.DriveLetterToUNCPathMappings()));

                // ServedFolderPaths turns the stored settings into the user's Videos and then
                // Music folders, in that order.
                Assert.Equal(new[] { Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic }.Select(Environment.GetFolderPath),
                    SharedFolders.ServedFolderPaths(server.Broadcaster.Settings));
                // The default music library path lies under the Music folder, and FileExists
                // reports it absent here.
                string musicLibrary = SharedFolders.DefaultMusicLibraryPath;
                Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), musicLibrary);
                Assert.False(PathHandling.FileExists(musicLibrary));
            }
        }

        [Fact]
        public void TheServiceHostsTheControlPipeSharesAndLogsUntilItStops()
        {
            // This test uses the service's own data folder rather than a fixture, and reads the
            // log kept there.
            string log = Path.Combine(ServerController.DataDirectory, "ServeToMe.log");
            // OnStart brings up the service in this process: the control endpoint, HTTP sharing
            // and the log.
            ServerController.OnStart();
            try
            {
                // The root answers with a JSON array, so only its opening bracket is checked,
                // whatever folders are shared.
                Assert.Equal("[", new WebClient().DownloadString(Root).Substring(0, 1));
                Assert.Contains("Service starting", File.ReadAllText(log));
            }
            finally
            {
                // OnStop runs in finally so a failed assertion still releases the fixed HTTP port
                // for later tests.
                ServerController.OnStop();
            }
            Assert.Throws<WebException>(() => new WebClient().DownloadString(Root));
            // Stopping writes the last log line, which must end the file.
            Assert.EndsWith("Service stopped" + Environment.NewLine, File.ReadAllText(log));
        }
    }
}
