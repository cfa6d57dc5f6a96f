// Test helper: loads the mod from the repo root through the game stand-in, with a fresh settings folder.
using System;
using System.IO;
using Verse;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SmartQuestGenerator.Tests
{
    public static class TestHost
    {
        public static string RepoRoot
        {
            get
            {
                var dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>Loads the mod as the game does, its settings kept in a new temporary folder.</summary>
        public static ModContentPack LoadMod()
        {
            LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "sqg-tests-" + Guid.NewGuid().ToString("N"));
            Log.Print = false;
            return LoadedModManager.LoadMod(RepoRoot, typeof(SmartQuestGeneratorMod).Assembly);
        }
    }
}
