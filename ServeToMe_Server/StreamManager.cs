using System;
using System.Collections.Generic;

namespace ServeToMe_Server
{
    /// <summary>
    /// The streams that clients have opened, by id, each with a short description. A stream stays
    /// until it is deleted; every change calls the action given at construction.
    /// </summary>
    public class StreamManager
    {
        public const string TemporaryDirectory = "StreamManager.TemporaryDirectory";

        readonly Dictionary<string, string> streams = new Dictionary<string, string>();
        readonly Action changed;
        int lastStreamID;

        public StreamManager(Action changed)
        {
            this.changed = changed;
        }

        public Dictionary<string, string> All()
        {
            lock (streams)
            {
                return new Dictionary<string, string>(streams);
            }
        }

        public string Open(string description)
        {
            string streamID;
            lock (streams)
            {
                streamID = (++lastStreamID).ToString();
                streams[streamID] = description;
            }
            changed();
            return streamID;
        }

        public void Delete(string streamID)
        {
            lock (streams)
            {
                if (!streams.Remove(streamID))
                    return;
            }
            changed();
        }

        public void DeleteAll()
        {
            lock (streams)
            {
                streams.Clear();
            }
            changed();
        }
    }
}
