using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Patches, plug-ins and the game are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshlandsFeast.Tests
{
    /// The game as the example starts it: the mod loader and the main menu once per test run, then a
    /// new world for each test.
    static class TestGame
    {
        /// What the start printed.
        public static string StartLog { get; private set; }

        public static ObjectDB World(params string[] without)
        {
            if (StartLog == null) StartLog = Log(() => Host.Start());
            return GameHost.StartWorld(without);
        }

        /// The objects that the action spawned.
        public static T[] Spawned<T>(Action action)
        {
            T[] before = UnityEngine.Object.FindObjectsOfType<T>();
            action();
            return UnityEngine.Object.FindObjectsOfType<T>().Except(before).ToArray();
        }

        public static ItemDrop.ItemData.SharedData Shared(ObjectDB db, string prefab)
        {
            return db.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        /// What the action printed to the console (the mod loader's log goes there).
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(console); }
            return text.ToString();
        }

        /// The example's whole run in a process of its own, for a start without some plug-in.
        public static string RunExample(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }
}
