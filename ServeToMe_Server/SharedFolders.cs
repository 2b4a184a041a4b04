using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ServeToMe_Server
{
    public static class SharedFolders
    {
        public const string NeedUserLocations = "SharedFolders.NeedUserLocations";
        // A JSON array of the shared folders.
        public const string SharedFolderPaths = "SharedFolders.SharedFolderPaths";
        public const string MusicLibraryLocation = "SharedFolders.MusicLibraryLocation";
        public const string ShareMusicLibrary = "SharedFolders.ShareMusicLibrary";
        // A JSON object of the user's mapped drives, "Z:" to its UNC path.
        public const string DriveLetterToUNCServerMappings = "SharedFolders.DriveLetterToUNCServerMappings";

        /// <summary>
        /// The user's video and music folders. Read in the app's process, as the user: the service
        /// runs as another account.
        /// </summary>
        public static List<string> DefaultFolderPaths
        {
            get
            {
                return new[] { Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic }
                    .Select(folder => Environment.GetFolderPath(folder))
                    .Where(path => path != "")
                    .ToList();
            }
        }

        /// <summary>
        /// The music library file under the user's music folder, or null without a music folder.
        /// </summary>
        public static string DefaultMusicLibraryPath
        {
            get
            {
                string musicFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                return musicFolder == "" ? null : Path.Combine(musicFolder, "iTunes", "iTunes Music Library.xml");
            }
        }

        /// <summary>
        /// The shared folders as the service reads them. The service does not see the user's
        /// mapped drives, so a folder on one is read through the drive's UNC path.
        /// </summary>
        public static List<string> ServedFolderPaths(ServerSettings settings)
        {
            var mappings = new Dictionary<string, string>(
                JsonConvert.DeserializeObject<Dictionary<string, string>>(settings[DriveLetterToUNCServerMappings]),
                StringComparer.OrdinalIgnoreCase);

            return JsonConvert.DeserializeObject<List<string>>(settings[SharedFolderPaths])
                .Select(path => path.Length >= 2 && mappings.TryGetValue(path.Substring(0, 2), out string uncPath) ? uncPath + path.Substring(2) : path)
                .ToList();
        }
    }
}
