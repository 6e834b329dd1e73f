/*
 * Starts the plug-in through Host.Start, in a new temporary folder or in a given root, after
 * optionally writing a config file, and collects that start's log lines. Each Start removes
 * earlier Run listeners and adds itself, so only the newest Run keeps growing. Has and Count match
 * substrings of the collected lines. Parallel tests are turned off for the assembly because every
 * start shares one engine and one listener list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkyfallIsles.Tests
{
    /// <summary>Starts the plug-in as the example does, in a fresh folder, and keeps its log lines.</summary>
    public sealed class Run : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// A new GUID per Run keeps folders apart; when Start is given a root, this folder is not
        /// used.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "skyfall-" + Guid.NewGuid().ToString("N"));
        public Level Level;

        public static Run Start(Action<Level> edit = null, string config = null, string root = null)
        {
            var r = new Run();
            string dir = root ?? r.Root;
            // With no config the file in the folder is left alone, so a restart in the same root
            // reads earlier edits or the defaults it wrote.
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.GUID + ".cfg"), config);
            }
            // Older Runs are dropped from the listeners so they stop collecting the new start's
            // lines.
            foreach (var l in Logger.Listeners.OfType<Run>().ToList()) Logger.Listeners.Remove(l);
            Logger.Listeners.Add(r);
            r.Level = Host.Start(dir, false, edit);
            return r;
        }

        public Run For(float seconds) { EngineLoop.Run(seconds); return this; }
        public bool Has(string text) => Lines.Any(l => l.Contains(text));
        /// <summary>
        /// Counts lines that contain the text, not occurrences, so one line that repeats the text
        /// counts once.
        /// </summary>
        public int Count(string text) => Lines.Count(l => l.Contains(text));
        public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e.ToString());
        public void Dispose() { }
    }
}
