// Loads The Dead Remain into a plain stand-in world and runs typed lines, one command each:
//   spawn <prefab> [metres] | kill | wait <seconds> | key <KeyCode> | walk <metres> | anything else: the game's console
// (what the console shows is printed after "| ", HUD messages after "! "; the plug-in's log lines print as they come).
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        // As in the game, the loader loads the plug-in at start-up, before a world is entered (its Player.Awake hook applies).
        Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
        BaseUnityPlugin plugin = Chainloader.LoadPlugin(typeof(TheDeadRemain.Plugin));
        GameWorld.Start();
        string line;
        int shownHud = 0;
        while ((line = System.Console.ReadLine()) != null)
        {
            string[] word = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0) continue;
            try
            {
                switch (word[0].ToLowerInvariant())
                {
                    case "spawn":
                        Character c = GameWorld.Spawn(word[1], word.Length > 2 ? Number(word[2]) : 4f);
                        System.Console.WriteLine("> " + c.name + " at " + c.transform.position);
                        break;
                    case "kill":
                        Character dead = GameWorld.KillNearest();
                        System.Console.WriteLine((object)dead != null ? "> killed " + dead.name : "> nothing to kill");
                        break;
                    case "wait": GameWorld.Wait(Number(word[1])); break;
                    case "key": GameWorld.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), word[1], true)); break;
                    case "walk": System.Console.WriteLine("> walked " + GameWorld.Walk(Number(word[1])).ToString("0.00", CultureInfo.InvariantCulture) + " m"); break;
                    default:
                        foreach (string shown in GameWorld.RunConsole(line.Trim())) System.Console.WriteLine("| " + shown);
                        break;
                }
            }
            catch (Exception e) { System.Console.WriteLine("> " + line.Trim() + ": " + e.Message); }
            for (var hud = MessageHud.instance; hud != null && shownHud < hud.m_shown.Count; shownHud++)
                System.Console.WriteLine("! " + hud.m_shown[shownHud]); // messages the HUD showed
        }
        GameWorld.Leave();
        UnityEngine.Object.Destroy(plugin.gameObject);
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
