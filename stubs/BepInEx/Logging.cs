// Stand-in for BepInEx's logging: a named ManualLogSource whose lines the host reads from Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);

        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);

        public void LogError(object data) => Logger.Write("Error", SourceName, data);
    }

    public static class Logger
    {
        // Every line written, as "[Info   :Source] text".
        public static readonly List<string> Lines = new List<string>();

        // Also write each line to the console.
        public static bool Echo;

        internal static void Write(string level, string source, object data)
        {
            string line = $"[{level,-7}:{source}] {data}";
            Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        public static void Reset()
        {
            Lines.Clear();
            Echo = false;
        }
    }
}
