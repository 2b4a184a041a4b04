/*
 * Keeps string settings in memory under a lock and mirrors them to a JSON file. The field
 * initializer fills in the defaults, then the constructor lays the file's entries over them. Keys
 * the file lacks therefore keep their defaults, and keys found only in the file are kept too. Each
 * change and each revert saves the whole dictionary while the lock is still held.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ServeToMe_Server
{
    /// <summary>
    /// The server's settings, string to string, over their defaults. Every change rewrites the
    /// JSON file that they are loaded from.
    /// </summary>
    public class ServerSettings
    {
        readonly string filePath;
        readonly Dictionary<string, string> values = Defaults();

        public ServerSettings(string filePath)
        {
            this.filePath = filePath;
            if (File.Exists(filePath))
            {
                foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(filePath)))
                {
                    values[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// NeedUserLocations starts true, so that the app fills in the user's folders when it
        /// first connects.
        /// </summary>
        static Dictionary<string, string> Defaults()
        {
            return new Dictionary<string, string>
            {
                [HTTPServer.MapPorts] = false.ToString(),
                [HTTPServer.DisableFontConfig] = false.ToString(),
                [HTTPServer.DisableMetadata] = false.ToString(),
                [HTTPServer.ServerAddress] = "",
                [StreamManager.TemporaryDirectory] = Path.Combine(Path.GetTempPath(), "ServeToMe"),
                [SharedFolders.NeedUserLocations] = true.ToString(),
                [SharedFolders.SharedFolderPaths] = "[]",
                [SharedFolders.MusicLibraryLocation] = "",
                [SharedFolders.ShareMusicLibrary] = false.ToString(),
                [SharedFolders.DriveLetterToUNCServerMappings] = "{}",
            };
        }

        public string this[string key]
        {
            get
            {
                lock (values)
                {
                    // An unknown key gives null rather than throwing.
                    return values.TryGetValue(key, out string value) ? value : null;
                }
            }
            set
            {
                lock (values)
                {
                    values[key] = value;
                    // Saving inside the lock means concurrent writes reach the file in the same
                    // order as they reach memory.
                    Save();
                }
            }
        }

        public Dictionary<string, string> All()
        {
            lock (values)
            {
                // Returns a copy, so callers can enumerate it while other threads change the
                // settings.
                return new Dictionary<string, string>(values);
            }
        }

        public void Revert()
        {
            lock (values)
            {
                // Clearing first drops keys that came only from the file or from later writes, so
                // afterwards the defaults alone remain and are saved.
                values.Clear();
                foreach (var pair in Defaults())
                {
                    values[pair.Key] = pair.Value;
                }
                Save();
            }
        }

        void Save()
        {
            File.WriteAllText(filePath, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }
}
