/*
 * The shelves shared through the room property: the host publishes its build and clears it on
 * leaving the shop; a client builds what the host sent, once a token, and forgets it on leaving.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ExtraShopItems.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Reads the shelf string from the room's custom properties; the test expects null once the
        /// host has cleared it.
        /// </summary>
        private static object Property => PhotonNetwork.CurrentRoom.CustomProperties[ShelfYard.RoomKey];

        [Fact]
        public void HostPublishesItsShelvesAndClearsThemOnLeaving()
        {
            Host.Load();
            PhotonNetwork.CreateRoom("room");
            GameWorld.StartShop();
            // Twenty frames give the shop time to build its shelves and publish them.
            Host.Frames(20);

            // Parse reports success and gives back the token, theme and plans that were packed.
            Assert.True(ShelfYard.Parse((string)Property, out string token, out ShelfTheme theme, out List<ShelfPlan> plans));
            Assert.Equal(ShopShelves.Token, token);
            Assert.Equal(ShopShelves.HostTheme, theme);
            Assert.NotEmpty(plans);
            // Plans come back in the same order as the live shelves, with the same ids and
            // layouts.
            Assert.Equal(ShelfYard.Live.Select(s => s.SpotId), plans.Select(p => p.Id));
            Assert.Equal(ShelfYard.Live.Select(s => s.Layout.Code), plans.Select(p => p.Layout));

            GameWorld.LeaveShop();
            Host.Frames(20);
            // After leaving the shop, the room property is gone.
            Assert.Null(Property);
        }

        [Fact]
        public void ClientBuildsTheHostsShelvesOncePerToken()
        {
            Host.Load();
            var plan = new ShelfPlan { Pos = new Vector3(1.5f, 0f, 5.2f), Yaw = 270f, Id = "1-2-3", Layout = "UBT" };
            string sent = ShelfYard.Pack("aaaa1111", ShelfTheme.Halloween, new List<ShelfPlan> { plan });
            PhotonNetwork.CreateRoom("room");
            // Set after CreateRoom so this side acts as a client and waits for the host's string.
            PhotonNetwork.IsMasterClient = false;
            // Setting the property here stands in for the host publishing its build.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ShelfYard.RoomKey, sent } });
            GameWorld.StartShop();
            Host.Frames(20);

            Shelf shelf = Assert.Single(ShelfYard.Live);
            Assert.Equal("1-2-3", shelf.SpotId);
            Assert.Equal("UBT", shelf.Layout.Code);
            Assert.Equal(ShelfTheme.Halloween, shelf.Theme);
            Assert.True((shelf.transform.position - plan.Pos).magnitude < 1e-3f);
            Assert.Equal(270f, shelf.transform.eulerAngles.y, 2);
            // A client's shelf holds no item volumes.
            Assert.Empty(shelf.GetComponentsInChildren<ItemVolume>(true));
            Assert.Contains("[SHELF] built 1 shelf/shelves from the host (Halloween)", Host.Line("from the host"));

            // The same string again builds nothing new; a malformed one builds nothing.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ShelfYard.RoomKey, "bad|Nope|1,2" } });
            // The malformed string is read in these frames, and it builds nothing.
            Host.Frames(20);
            // The earlier string's token was already built, so sending it again leaves the
            // existing shelf.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ShelfYard.RoomKey, sent } });
            Host.Frames(20);
            Assert.Same(shelf, Assert.Single(ShelfYard.Live));

            // A new token rebuilds.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ShelfYard.RoomKey, sent.Replace("aaaa1111", "bbbb2222") } });
            Host.Frames(20);
            // A new token gives a new shelf, and the old one is destroyed, as the Unity null check
            // shows.
            Assert.NotSame(shelf, Assert.Single(ShelfYard.Live));
            Assert.True(shelf == null);

            GameWorld.LeaveShop();
            Host.Frames(20);
            // After leaving, no live shelf is left and the token is cleared.
            Assert.DoesNotContain(ShelfYard.Live, s => s != null);
            Assert.Null(ShopShelves.Token);
        }

        [Fact]
        public void PackParsesBackAndParseGivesUpOnBadInput()
        {
            // These coordinates and angles are exact in binary floating point, so a round trip
            // through text gives the same values.
            var plans = new List<ShelfPlan>
            {
                new ShelfPlan { Pos = new Vector3(1.5f, 0f, -2.25f), Yaw = 90f, Id = "a", Layout = "UBT", Clear = 1 },
                new ShelfPlan { Pos = new Vector3(-3.125f, 0.5f, 4f), Yaw = 180.5f, Id = "b", Layout = "UW@x", Clear = 2 },
            };
            Assert.True(ShelfYard.Parse(ShelfYard.Pack("tok", ShelfTheme.Easter, plans), out string token, out ShelfTheme theme, out List<ShelfPlan> back));
            Assert.Equal("tok", token);
            Assert.Equal(ShelfTheme.Easter, theme);
            // Assert.Equal compares the lists element by element, so every field, Clear included,
            // must round-trip.
            Assert.Equal(plans, back);

            // A coordinate that is not a number fails the whole parse.
            Assert.False(ShelfYard.Parse("tok|Easter|1.5,x,2,90,a,UBT", out _, out _, out _));
            // An unknown theme name fails too.
            Assert.False(ShelfYard.Parse("tok|Summer|1.5,0,2,90,a,UBT", out _, out _, out _));
            // A string with a token and theme but no plan part is rejected.
            Assert.False(ShelfYard.Parse("tok|Easter", out _, out _, out _));
        }
    }
}
