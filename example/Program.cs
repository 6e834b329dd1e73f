/*
 * The start: loads the plug-in and the first level through Host.Start, runs frames for the given
 * number of simulated seconds (default 60) and prints what the HUD drew on the last frame. Given
 * versions, a mod store stand-in on this machine holds them and the update check asks it.
 * Usage: dotnet run --project example -- [seconds] [game root folder, default: current folder]
 *        [versions the store holds, oldest first, e.g. 0.1.48,0.1.50]
 */
using System;
using System.Globalization;
using SkyfallIsles;
using Store;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;
            string root = args.Length > 1 ? args[1] : Environment.CurrentDirectory;
            using var store = args.Length > 2 ? new PackageStore(Updater.Team, Updater.Package, args[2].Split(',')) : null;
            if (store != null) UnityWebRequest.Redirect(new Uri(Updater.PageUrl).Host, store.BaseUrl);
            Host.Start(root);
            EngineLoop.Run(seconds);
            Console.WriteLine($"--- HUD, last frame ({Time.time:F1} s) ---");
            foreach (var item in GUI.Drawn) Console.WriteLine($"[{item.kind}] {item.text}");
            BepInEx.Logging.Logger.Listeners.Clear();
            return 0;
        }
    }
}
