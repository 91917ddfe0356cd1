/*
 * Shares the host's shelves through one Photon room property. Publish writes the packed plan from
 * the host. Tick, which acts every 20 frames, clears that plan when the host leaves the shop. On
 * the other clients it passes a newly seen string to ShopShelves.FromHost, and once the run leaves
 * the shop it resets their shelves through ForgetClient.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ExtraShopItems
{
    // The shop shelves are a host decision, so everyone else must build the shop that the host built.
    // The host publishes one room property string with its shelves; everyone else reads it and applies it.
    internal static class ShelfSync
    {
        private const string Key = "ESI.shelves";
        private const int CheckEveryFrames = 20;

        /// <summary>
        /// _published marks that this client wrote the property, and _seen holds the last string a
        /// client applied, so the same value is never applied twice.
        /// </summary>
        private static bool _published;
        private static string _seen;
        private static int _frames;

        internal static void Publish(string token, ShelfTheme theme, List<ShelfPlan> plans)
        {
            try
            {
                if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClient()) return;
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null) return;
                // Writing the key again replaces the earlier value, so the other players only ever
                // see the latest layout.
                room.SetCustomProperties(new Hashtable { { Key, ShelfYard.Pack(token, theme, plans) } });
                _published = true;
            }
            catch (System.Exception e)
            {
                ShopItemsPlugin.Log.LogWarning("Could not send the shelves to the other players: " + e.Message);
            }
        }

        private static void Clear()
        {
            _published = false;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                // Setting a Photon room property to null removes it, so clients stop finding a
                // layout.
                if (room != null && PhotonNetwork.IsMasterClient)
                    room.SetCustomProperties(new Hashtable { { Key, null } });
            }
            catch { }
        }

        internal static void Tick()
        {
            if (++_frames < CheckEveryFrames) return;
            _frames = 0;
            if (GameManager.instance == null || RunManager.instance == null) return;

            if (!SemiFunc.IsMultiplayer())
            {
                _published = false;
                _seen = null;
                return;
            }

            bool shop = SemiFunc.RunIsShop();
            if (SemiFunc.IsMasterClient())
            {
                if (_published && !shop) Clear();
                return;
            }

            // Someone else's: either apply what the host published, or set the own shop back to normal.
            if (!shop)
            {
                if (_seen != null)
                {
                    _seen = null;
                    ShopShelves.ForgetClient();
                }
                return;
            }

            // Waiting for a generated level means the host's shelves are only applied once the
            // client's own level exists; the property stays in the room, so a later tick picks it
            // up.
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;

            Room room = PhotonNetwork.CurrentRoom;
            object raw;
            if (room == null || room.CustomProperties == null || !room.CustomProperties.TryGetValue(Key, out raw))
                return;

            string packed = raw as string;
            if (packed == null || packed == _seen) return;
            _seen = packed;

            string token;
            ShelfTheme theme;
            List<ShelfPlan> plans;
            if (ShelfYard.Parse(packed, out token, out theme, out plans))
                ShopShelves.FromHost(token, theme, plans);
        }
    }
}
