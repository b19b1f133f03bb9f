// Stand-in for the mod loader (BepInEx): `Logging.Logger`, the loader's log hub. Every line goes to
// the console and to an in-memory list that a run or a test can read (stand-in only); once plugins
// load, the engine's log lines are kept in that list as well.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        private static readonly object Gate = new object();
        private static readonly List<string> AllLines = new List<string>();

        /// <summary>Stand-in only: every line logged so far, oldest first (a copy).</summary>
        public static IReadOnlyList<string> Lines
        {
            get { lock (Gate) return AllLines.ToArray(); }
        }

        /// <summary>Stand-in only: whether lines are also written to the console (on by default).</summary>
        public static bool WriteToConsole { get; set; } = true;

        internal static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        // One line per message, as the loader's console shows it: "[Level  :    Source] message".
        internal static void Write(string level, string source, object data, bool echo = true)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, source, data);
            lock (Gate)
            {
                AllLines.Add(line);
                if (echo && WriteToConsole) Console.WriteLine(line);
            }
        }

        // The engine's own log (Debug.Log and the exceptions it catches) is kept too, under the
        // source "Unity Log"; the engine prints those lines itself, so they are not echoed.
        internal static void ListenToEngine()
        {
            UnityEngine.Application.logMessageReceived -= OnEngineLog;
            UnityEngine.Application.logMessageReceived += OnEngineLog;
        }

        private static void OnEngineLog(string condition, string stackTrace, UnityEngine.LogType type)
        {
            string level = type == UnityEngine.LogType.Log ? "Info" : type == UnityEngine.LogType.Warning ? "Warning" : "Error";
            Write(level, "Unity Log", string.IsNullOrEmpty(stackTrace) ? condition : condition + Environment.NewLine + stackTrace, false);
        }
    }
}
