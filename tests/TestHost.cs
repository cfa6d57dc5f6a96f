// Test helper: loads the mod from the repo root through the game stand-in, with a fresh settings folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChatServer;
using RimWorld;
using Verse;
using Xunit;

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

        /// <summary>The mod loaded and a new game with 阿明 and 小雪, lovers at the given opinions of each other.</summary>
        public static (Pawn colonist, Pawn partner) NewGame(int opinion = 80, int partnersOpinion = 75)
        {
            LoadMod();
            Host.NewGame();
            var colonist = Host.MakeColonist("阿明");
            var partner = Host.MakeColonist("小雪", Gender.Female);
            Host.Relate(colonist, partner, PawnRelationDefOf.Lover, opinion, partnersOpinion);
            return (colonist, partner);
        }

        /// <summary>Points the mod's settings at the chat server stand-in, with its key and a test model.</summary>
        public static void UseChatServer(ChatCompletionsServer server)
        {
            var settings = SmartQuestGeneratorSettings.Get();
            settings.ApplyPreset(SQGAIProvider.Custom);
            (settings.ApiKey, settings.BaseUrl, settings.ModelName) = ("sk-test", server.Address, "test-model");
        }

        /// <summary>
        /// A new game with 阿明 and 小雪 at the given opinions of each other, and 阿明's chain parsed
        /// from the example reply, queued on the game component and registered by the next ticks, as a
        /// generated chain is. Returns its first quest.
        /// </summary>
        public static (Pawn colonist, Pawn partner, ActiveQuest quest) NewChain(int opinion = 80, int partnersOpinion = 75)
        {
            var (colonist, partner) = NewGame(opinion, partnersOpinion);
            var data = SideQuestSystem.ParseAIResponse(File.ReadAllText(ReplyFile), colonist, partner, "沉默寡言的老兵。");
            Current.Game.GetComponent<SmartQuestGameComponent>().EnqueueQuestData(colonist, data);
            Host.Tick(60);
            return (colonist, partner, Assert.Single(QuestManager.Instance.ActiveQuests));
        }

        /// <summary>Ticks while a generation runs in the background, until its queued chain has placed its first quest.</summary>
        public static ActiveQuest TickUntilFirstQuest()
        {
            for (int i = 0; i < 600 && QuestManager.Instance.ActiveQuests.Count == 0; i++)
            {
                Thread.Sleep(50);
                Host.Tick(60);
            }
            return Assert.Single(QuestManager.Instance.ActiveQuests);
        }

        /// <summary>Saves the game to a temporary file and loads it as a fresh game; returns the loaded 阿明 and 小雪.</summary>
        public static (Pawn colonist, Pawn partner) SaveAndLoad()
        {
            var path = Path.Combine(Path.GetTempPath(), "sqg-" + Guid.NewGuid().ToString("N") + ".xml");
            Host.SaveGame(path);
            Host.LoadGame(path);
            File.Delete(path);
            var colonists = Find.Maps.SelectMany(m => m.mapPawns.FreeColonists).ToList();
            return (colonists.Single(p => p.LabelShort == "阿明"), colonists.Single(p => p.LabelShort == "小雪"));
        }

        /// <summary>Seeds Rand so that the next value it gives lies in [min, max).</summary>
        public static void SeedNextValue(float min, float max)
        {
            for (int seed = 0; ; seed++)
            {
                Rand.Seed = seed;
                float value = Rand.Value;
                Rand.Seed = seed;
                if (value >= min && value < max) return;
            }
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
