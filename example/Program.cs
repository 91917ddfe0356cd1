/*
 * The host's part: does what the mod loader and the game do for the plug-in, and no more. It makes
 * the loader's folder (config under it), adds ShopItemsPlugin to a new GameObject as the loader
 * does, fills Chainloader.PluginInfos, runs frames, and on command starts or leaves the shop level
 * of the stand-in game, plays a room role, and drives the screen. Commands come as arguments, one
 * an argument, or else one a line on standard input; the log is printed as it comes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using ExtraShopItems;
using Photon.Pun;
using UnityEngine;

internal static class Program
{
    private const string Help =
        "commands: frames N | shop | leave | host | client VALUE | room | shelves | key NAME |\n" +
        "          click X Y | drag X1 Y1 X2 Y2 | type TEXT | screen | quit";

    private static int Main(string[] args)
    {
        string root = "BepInEx";
        var commands = args.ToList();
        int r = commands.IndexOf("--root");
        if (r >= 0 && r + 1 < commands.Count) { root = commands[r + 1]; commands.RemoveRange(r, 2); }
        Paths.SetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);

        GameWorld.Boot();
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(ShopItemsPlugin), typeof(BepInPlugin));
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo(meta);
        Chainloader.PluginInfos[meta.GUID].Instance = new GameObject("BepInEx_Manager").AddComponent<ShopItemsPlugin>();
        PlayerLoop.RunFrame();

        if (commands.Count > 0)
        {
            foreach (string c in commands) if (!Run(c)) break;
        }
        else
        {
            string line;
            while ((line = Console.ReadLine()) != null) if (!Run(line)) break;
        }
        Application.Quit();
        return 0;
    }

    private static bool Run(string line)
    {
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        Console.WriteLine("> " + line.Trim());
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w[0])
        {
            case "frames": Frames(int.Parse(w[1], CultureInfo.InvariantCulture)); break;
            case "shop": GameWorld.StartShop(); Frames(1); break;
            case "leave": GameWorld.LeaveShop(); Frames(1); break;
            case "host": PhotonNetwork.CreateRoom("ESI room"); break;
            case "client":
                // A client that finds the given string in the room the host made.
                PhotonNetwork.CreateRoom("ESI room");
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "ESI.shelves", line.Trim().Substring(7).Trim() } });
                PhotonNetwork.IsMasterClient = false;
                break;
            case "shelves":
                foreach (Shelf s in ShelfYard.Live.Where(s => s != null))
                    Console.WriteLine(s.SpotId + " " + s.Layout.Code + " at " + s.transform.position.ToString("0.###") + " yaw " + s.transform.eulerAngles.y.ToString("0.#", CultureInfo.InvariantCulture) + ", " + s.Theme);
                break;
            case "room":
                if (PhotonNetwork.CurrentRoom == null) Console.WriteLine("(offline)");
                else foreach (var kv in PhotonNetwork.CurrentRoom.CustomProperties) Console.WriteLine(kv.Key + " = " + kv.Value);
                break;
            case "key":
                GuiLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                Frames(1);
                break;
            case "click": GuiLoop.Click(F(1), F(2)); Frames(1); break;
            case "drag":
                GuiLoop.MouseDown(F(1), F(2));
                Frames(1);
                for (int i = 1; i <= 5; i++) { GuiLoop.MouseDrag(F(1) + (F(3) - F(1)) * i / 5f, F(2) + (F(4) - F(2)) * i / 5f); Frames(1); }
                GuiLoop.MouseUp(F(3), F(4));
                Frames(1);
                break;
            case "type": GuiLoop.Type(line.Trim().Substring(5)); Frames(1); break;
            case "screen": Console.Write(GuiLoop.Dump(true)); break;
            case "quit": return false;
            default: Console.WriteLine(Help); break;
        }
        return true;
    }

    private static void Frames(int n)
    {
        for (int i = 0; i < n; i++) PlayerLoop.RunFrame();
    }
}
