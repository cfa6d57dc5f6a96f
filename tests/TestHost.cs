// Test helper: loads the mod from the repo root through the game stand-in, with a fresh settings folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChatServer;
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

        /// <summary>The example's reply: a five-quest chain with an ending of both outcomes.</summary>
        public static string ReplyFile => Path.Combine(RepoRoot, "example", "reply.json");

        /// <summary>Loads the mod as the game does, its settings kept in a new temporary folder.</summary>
        public static ModContentPack LoadMod()
        {
            LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "sqg-tests-" + Guid.NewGuid().ToString("N"));
            Log.Print = false;
            return LoadedModManager.LoadMod(RepoRoot, typeof(SmartQuestGeneratorMod).Assembly);
        }

        /// <summary>The chat server stand-in on a free port of this machine, answering with the reply file.</summary>
        public static ChatCompletionsServer StartChatServer(string replyFile, string key = "sk-test")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new ChatCompletionsServer(port, key, replyFile);
        }

        /// <summary>Waits up to 20 s for the first message, shown after <paramref name="before"/> of them, that starts with the prefix.</summary>
        public static string WaitForMessage(string prefix, int before = 0)
        {
            for (int i = 0; i < 400; i++)
            {
                var found = Messages.Snapshot().Skip(before).FirstOrDefault(m => m.StartsWith(prefix));
                if (found != null) return found;
                Thread.Sleep(50);
            }
            return null;
        }
    }
}
