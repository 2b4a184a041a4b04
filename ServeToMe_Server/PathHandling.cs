/*
 * Calls the Windows networking functions in mpr.dll. One reads the UNC path behind each mapped
 * network drive, and the other connects to a UNC share with credentials. Both catch
 * DllNotFoundException and return an empty mapping or ERROR_NO_NETWORK instead of throwing. The
 * error constants are public so that callers can return them as results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace ServeToMe_Server
{
    public static class PathHandling
    {
        public const int ERROR_BAD_NETPATH = 53;
        public const int ERROR_NO_NETWORK = 1222;
        /// <summary>
        /// Marks the resource as a disk share when it is put in NetResource.Type.
        /// </summary>
        const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// The field order and Unicode strings must match the native NETRESOURCE layout. Because it
        /// is a class, it is passed by reference, as the native pointer argument expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        /// <summary>
        /// length is a character count. On success, remoteName holds the UNC path.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// The user's mapped network drives, "Z:" to its UNC path. Where Windows networking is
        /// missing, there are none.
        /// </summary>
        public static Dictionary<string, string> DriveLetterToUNCPathMappings()
        {
            var mappings = new Dictionary<string, string>();
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType != DriveType.Network)
                        continue;

                    // drive.Name looks like "Z:\", so its first two characters give "Z:", the form
                    // WNetGetConnection takes and the mapping keys use.
                    string driveLetter = drive.Name.Substring(0, 2);
                    var remoteName = new StringBuilder(1024);
                    int length = remoteName.Capacity;
                    // A nonzero result leaves that drive out of the mappings.
                    if (WNetGetConnection(driveLetter, remoteName, ref length) == 0)
                    {
                        mappings[driveLetter] = remoteName.ToString();
                    }
                }
            }
            catch (DllNotFoundException)
            {
            }
            return mappings;
        }

        /// <summary>
        /// Connects to a UNC server with the credentials; returns 0 or a Windows error code. Where
        /// Windows networking is missing, no connection is made.
        /// </summary>
        public static int ConnectToUNCServer(string serverUNCPath, NetworkCredential credential)
        {
            var netResource = new NetResource { Type = RESOURCETYPE_DISK, RemoteName = serverUNCPath };
            // For example, domain CORP and user name media give CORP\media, while an empty domain
            // passes the user name alone.
            string username = string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
            try
            {
                // With LocalName null and flags 0, the connection is made without a drive letter
                // and is not remembered.
                return WNetAddConnection2(netResource, credential.Password, username, 0);
            }
            catch (DllNotFoundException)
            {
                return ERROR_NO_NETWORK;
            }
        }
    }
}
