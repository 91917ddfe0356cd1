// Stands in for Photon PUN 2 (namespaces ExitGames.Client.Photon, Photon.Realtime, Photon.Pun): a plain
// stand-in written from the callers in src/. It holds only what src/ calls (see
// ../../shared/surface.txt) plus the few members the host's part needs to play the roles: rooms live in
// this process; PhotonNetwork.CreateRoom / Disconnect and the settable IsMasterClient let the host be
// offline, the master of a room, or a client in it.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a dictionary whose indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }

        public new object this[object key]
        {
            get
            {
                object ret;
                TryGetValue(key, out ret);
                return ret;
            }
            set { base[key] = value; }
        }
    }
}

namespace Photon.Realtime
{
    /// <summary>What is known of a room: its custom properties.</summary>
    public class RoomInfo
    {
        protected Hashtable customProperties = new Hashtable();

        public Hashtable CustomProperties { get { return customProperties; } }
    }

    /// <summary>The room the local player is in.</summary>
    public class Room : RoomInfo
    {
        /// <summary>
        /// Merges the given properties into CustomProperties: keys are strings (others are left out, as
        /// Photon does), a null value removes the key. With expectedProperties, nothing changes and false
        /// is returned unless every expected key currently holds the expected value.
        /// </summary>
        public virtual bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (expectedProperties != null)
            {
                foreach (KeyValuePair<object, object> kv in expectedProperties)
                    if (!Equals(customProperties[kv.Key], kv.Value)) return false;
            }
            foreach (KeyValuePair<object, object> kv in propertiesToSet)
            {
                if (!(kv.Key is string)) continue;
                if (kv.Value == null) customProperties.Remove(kv.Key);
                else customProperties[kv.Key] = kv.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    /// <summary>The network. Rooms are kept in this process by name.</summary>
    public static class PhotonNetwork
    {
        private static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();
        private static bool _master;

        /// <summary>The room the local player is in; null when offline.</summary>
        public static Room CurrentRoom { get; private set; }

        /// <summary>True only while in a room and set as its master. Host: set by CreateRoom or directly.</summary>
        public static bool IsMasterClient
        {
            get { return CurrentRoom != null && _master; }
            set { _master = value; }
        }

        /// <summary>Host: makes a new room, enters it and becomes its master. False if the name is taken.</summary>
        public static bool CreateRoom(string roomName)
        {
            if (Rooms.ContainsKey(roomName)) return false;
            var room = new Room();
            Rooms.Add(roomName, room);
            CurrentRoom = room;
            _master = true;
            return true;
        }

        /// <summary>Host: leaves the room and forgets every room.</summary>
        public static void Disconnect()
        {
            CurrentRoom = null;
            _master = false;
            Rooms.Clear();
        }
    }

    /// <summary>The network identity of an object; src/ only looks for it.</summary>
    public class PhotonView : UnityEngine.MonoBehaviour
    {
    }
}
