/*
 * Runs an HttpListener for the service and answers requests from the shared folders. Start builds
 * the listener under a lock and gives it to a background thread. That thread hands each incoming
 * request to the thread pool, where Serve calls Respond and logs the outcome. Stop closes the
 * listener, which ends the thread's loop. Start and Stop change the listener and error fields
 * under the same lock that Status reads them with, and then tell the owner to broadcast the new
 * status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ServeToMe_Server
{
    /// <summary>
    /// Shares the folders in the settings over HTTP, read-only. GET / answers a JSON array of the
    /// shared folders; GET /{index}/{path} answers a JSON array of the entries of a folder inside
    /// the shared folder at that index (folders end with '/'), or the file at that path, which
    /// opens a stream. Anything outside the shared folders is refused. The media engine beyond
    /// that is not part of this server: its settings are only kept.
    /// </summary>
    public class HTTPServer
    {
        /// <summary>
        /// These are setting keys. ServerSettings gives each of them a default.
        /// </summary>
        public const string MapPorts = "HTTPServer.MapPorts";
        public const string DisableFontConfig = "HTTPServer.DisableFontConfig";
        public const string DisableMetadata = "HTTPServer.DisableMetadata";
        // The address to listen on; all of this machine's when empty.
        public const string ServerAddress = "HTTPServer.ServerAddress";

        /// <summary>
        /// The same port is used for the listener prefix and for the address that the app displays.
        /// </summary>
        public const int Port = 7086;

        /// <summary>
        /// The owner supplies the settings, the log, the stream list and the status broadcasts.
        /// </summary>
        readonly ServerBroadcaster owner;
        /// <summary>
        /// This is non-null exactly while sharing, and Status reports Running from it.
        /// </summary>
        HttpListener listener;
        /// <summary>
        /// Holds the message from the last failed Start. A successful Start clears it, and Stop
        /// leaves it unchanged.
        /// </summary>
        string error;

        public HTTPServer(ServerBroadcaster owner)
        {
            this.owner = owner;
        }

        public Dictionary<StatusChangeKey, object> Status()
        {
            // The lock makes Running and Error describe the same moment, even while Start or Stop
            // change them.
            lock (this)
            {
                return new Dictionary<StatusChangeKey, object>
                {
                    [StatusChangeKey.Running] = listener != null,
                    [StatusChangeKey.Error] = error,
                };
            }
        }

        /// <summary>
        /// A failure to listen leaves the server stopped, with the error in its status.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                // Starting while already running does nothing. The return also skips the status
                // broadcast.
                if (listener != null)
                    return;

                string address = owner.Settings[ServerAddress];
                string prefix = "http://" + (string.IsNullOrEmpty(address) ? "+" : address) + ":" + Port + "/";
                var newListener = new HttpListener();
                try
                {
                    newListener.Prefixes.Add(prefix);
                    newListener.Start();
                    listener = newListener;
                    error = null;
                    // The thread receives this listener instance rather than the field, so it
                    // serves only that listener. IsBackground keeps it from holding the process
                    // open.
                    new Thread(() => Listen(newListener)) { IsBackground = true }.Start();
                    owner.Log("Sharing on " + prefix);
                }
                catch (Exception e)
                {
                    // Releases a listener whose Prefixes.Add or Start threw. The field stays null,
                    // so the server counts as stopped.
                    newListener.Close();
                    error = e.Message;
                    owner.Log("Could not share on " + prefix + ": " + e.Message);
                }
            }
            // The broadcast runs after the lock is released, so sending to listeners does not hold
            // up other threads waiting on this lock.
            owner.StatusChanged();
        }

        public void Stop()
        {
            lock (this)
            {
                if (listener == null)
                    return;

                // Closing makes the blocked GetContext on the listening thread throw, which ends
                // that thread's loop.
                listener.Close();
                listener = null;
                owner.Log("Sharing stopped");
            }
            owner.StatusChanged();
        }

        void Listen(HttpListener httpListener)
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives. Each request goes to the thread pool, so a
                    // long file copy does not delay accepting the next one.
                    HttpListenerContext context = httpListener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Serve(context));
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        void Serve(HttpListenerContext context)
        {
            // The generic text is replaced once the request is read, so a failure before that
            // point still logs a line.
            string requestLine = "A request";
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                requestLine = request.RemoteEndPoint + " " + request.HttpMethod + " " + request.Url.AbsolutePath;
                HttpStatusCode status = Respond(request, response);
                if (status != HttpStatusCode.OK)
                {
                    // OK is the response's default status, so it is set only for other results,
                    // and before Close sends the response.
                    response.StatusCode = (int)status;
                }
                response.Close();
                owner.Log(requestLine + " " + (int)status);
            }
            catch (Exception e)
            {
                // Abort drops the connection, because headers or part of a file may already have
                // been sent.
                context.Response.Abort();
                owner.Log(requestLine + " failed: " + e.Message);
            }
        }

        HttpStatusCode Respond(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "GET")
                return HttpStatusCode.MethodNotAllowed;

            List<string> folders = SharedFolders.ServedFolderPaths(owner.Settings);
            // For example, /0/Films/a%20b.mkv unescapes and splits into "0" and "Films/a b.mkv".
            // The limit of two keeps any deeper slashes in the second part.
            string[] parts = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/').Split(new[] { '/' }, 2);
            // A bare / leaves a single empty part, and that request lists the served folders.
            if (parts[0] == "")
                return WriteJson(response, folders);

            // The first part must be an index into the served list. For example, with two folders
            // only 0 and 1 are found.
            if (!int.TryParse(parts[0], out int index) || index < 0 || index >= folders.Count)
                return HttpStatusCode.NotFound;

            // Trimming the separator lets the check below add exactly one. For example, root
            // C:\Media admits C:\Media\x but not C:\Media2\x.
            string root = Path.GetFullPath(folders[index]).TrimEnd(Path.DirectorySeparatorChar);
            // GetFullPath collapses ".." segments, and Combine returns an absolute second part
            // unchanged. Either way, a path that leaves root fails the prefix check.
            string path = Path.GetFullPath(Path.Combine(root, parts.Length > 1 ? parts[1] : ""));
            if (path != root && !path.StartsWith(root + Path.DirectorySeparatorChar))
                return HttpStatusCode.Forbidden;

            if (Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                // Directories are listed first, then files.
                return WriteJson(response, directory.GetDirectories().Select(entry => entry.Name + "/")
                    .Concat(directory.GetFiles().Select(entry => entry.Name)));
            }
            if (!File.Exists(path))
                return HttpStatusCode.NotFound;

            // Records the download as a stream labelled with the client's address and the file
            // name before any bytes are sent.
            owner.StreamManager.Open(request.RemoteEndPoint.Address + ": " + Path.GetFileName(path));
            using (FileStream file = File.OpenRead(path))
            {
                response.ContentType = "application/octet-stream";
                // The length is set before copying, so the response carries a Content-Length
                // header.
                response.ContentLength64 = file.Length;
                file.CopyTo(response.OutputStream);
            }
            return HttpStatusCode.OK;
        }

        static HttpStatusCode WriteJson(HttpListenerResponse response, object value)
        {
            // The bytes are measured first because ContentLength64 must be set before any output
            // is written.
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            return HttpStatusCode.OK;
        }
    }
}
