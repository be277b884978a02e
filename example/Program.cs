/*
 * Runs GameHost from a text script: the first argument, if any, becomes the data folder, Boot
 * runs, and each line that is not blank or a "#" comment is dispatched by its first word to a
 * GameHost call or to a direct input or inspection action. Lines run in order, and the first one
 * that throws stops the run, printing its line number and returning 1; a finished script returns
 * 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// Reads a script from standard input, one action a line (see default.txt); with no input it plays a
    /// short default match. The plug-in's log goes to the console, then the state summary.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Piped input is read in full; when input is not redirected or holds only whitespace,
            // default.txt beside the executable is played.
            string script = Console.IsInputRedirected ? Console.In.ReadToEnd() : "";
            if (string.IsNullOrWhiteSpace(script))
                script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "default.txt"));
            GameHost host = new GameHost(args.Length > 0 ? args[0] : null);
            host.Boot();
            int line = 0;
            // Lines split on '\n' only, and Trim strips the '\r' of CRLF files; blank and comment
            // lines still count, so the printed line number matches the file.
            foreach (string raw in script.Split('\n'))
            {
                line++;
                string cmd = raw.Trim();
                if (cmd.Length == 0 || cmd.StartsWith("#")) continue;
                try { Run(host, cmd); }
                catch (Exception e) { Console.WriteLine($"script line {line} '{cmd}': {e.Message}"); return 1; }
            }
            return 0;
        }

        public static void Run(GameHost host, string cmd)
        {
            // Runs of spaces count as one separator; w[0] always exists because Main passes only
            // non-empty trimmed lines.
            string[] w = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "menu": host.OpenMainMenu(); break;
                case "lobby": host.OpenLobby(); break;
                case "online": host.HostOnlineLobby(); break;
                case "players": host.SetPlayers(int.Parse(w[1])); break;
                case "ability":
                    // Words after the player are rejoined and then split on commas, so names with
                    // spaces survive: "ability 1 The Hando, Dash" gives "The Hando" and "Dash".
                    host.SetAbilities(int.Parse(w[1]), string.Join(" ", w.Skip(2)).Split(',').Select(s => s.Trim()).ToArray());
                    break;
                case "start": host.StartGame(); break;
                case "tick": host.Step(int.Parse(w[1])); break;
                // The default limit of 3600 steps is one minute at 60 per second.
                case "round": host.RunUntilRoundEnds(w.Length > 1 ? int.Parse(w[1]) : 3600); break;
                case "key": host.TapKey(Enum.Parse<Key>(w[1], true)); break;
                case "keydown": host.PressKey(Enum.Parse<Key>(w[1], true)); break;
                case "keyup": host.ReleaseKey(Enum.Parse<Key>(w[1], true)); break;
                case "mouse":
                    // With two numbers the pointer moves to x y; with one word that button is
                    // clicked over one step.
                    if (w.Length > 2) { Mouse.current.SetPosition(new Vector2(float.Parse(w[1]), float.Parse(w[2]))); break; }
                    MouseButton b = Enum.Parse<MouseButton>(w[1], true);
                    Mouse.current.Press(b);
                    host.Step();
                    Mouse.current.Release(b);
                    break;
                case "press":
                    // Options "at N" and "for M" are read in pairs from the fourth word, in either
                    // order; they default to the current Tick and one tick. "press 2 jump at 30
                    // for 5" holds jump from tick 30 to 35, and a trailing unpaired word is
                    // ignored.
                    int at = host.Tick, hold = 1;
                    for (int i = 3; i + 1 < w.Length; i += 2)
                    {
                        if (w[i] == "at") at = int.Parse(w[i + 1]);
                        else if (w[i] == "for") hold = int.Parse(w[i + 1]);
                    }
                    host.Press(int.Parse(w[1]), w[2], at, hold);
                    break;
                case "click":
                    // A missing target prints a note instead of throwing, so the script continues.
                    if (!host.Click(string.Join(" ", w.Skip(1)))) Console.WriteLine("no button named " + string.Join(" ", w.Skip(1)));
                    break;
                case "specialround":
                    // Turns on the special rounds' own switches (off by default) and forces the next round's mode.
                    BoplAnimePack.SpecialRounds.SpecialRoundManager.FeatureEnabled = true;
                    BoplAnimePack.SpecialRounds.SpecialRoundManager.EnsureInitialized();
                    BoplAnimePack.SpecialRounds.SpecialRoundManager.Config.Enabled = true;
                    BoplAnimePack.SpecialRounds.SpecialRoundManager.Config.EnabledMask = BoplAnimePack.SpecialRounds.SpecialRoundCatalog.AllSpecialModesMask;
                    BoplAnimePack.SpecialRounds.SpecialRoundManager.ForceNextMode(Enum.Parse<BoplAnimePack.SpecialRounds.SpecialRoundType>(w[1], true));
                    break;
                case "scroll":
                    // One wheel notch a frame: down (next) for N > 0, up for N < 0.
                    for (int i = 0, n = int.Parse(w[1]); i < Math.Abs(n); i++) { Mouse.current.Scroll(new Vector2(0f, -Math.Sign(n))); host.Step(); }
                    break;
                case "texts":
                    string name = string.Join(" ", w.Skip(1));
                    // Prints every non-empty active Text under each active object with exactly
                    // that name, tagged by the Text's own object name.
                    foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.name == name && t.gameObject.activeInHierarchy))
                        foreach (UnityEngine.UI.Text x in t.GetComponentsInChildren<UnityEngine.UI.Text>().Where(x => x.gameObject.activeInHierarchy && x.text != ""))
                            Console.WriteLine($"[{name}] {x.gameObject.name}: {x.text}");
                    break;
                case "summary": Console.Write(host.Summary()); break;
                case "sounds":
                    // Lists each AudioSource playing right now, with its clip, loop flag and
                    // volume.
                    foreach (AudioSource s in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
                        Console.WriteLine($"sound {s.clip.name}{(s.loop ? " (loop)" : "")}, volume {s.volume}");
                    break;
                // Main catches this, prints the line and exits with 1.
                default: throw new ArgumentException("unknown action " + w[0]);
            }
        }
    }
}
