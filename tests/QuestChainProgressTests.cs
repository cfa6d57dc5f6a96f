using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class QuestChainProgressTests
    {
        private static QuestManager Manager => QuestManager.Instance;

        /// <summary>Both colonists go to the quest's site map, the next check resolves it (a rescue roll is seeded to succeed), and they come home.</summary>
        private static void Resolve(ActiveQuest quest, Pawn colonist, Pawn partner)
        {
            Host.EnterSite(quest.QuestSite, new[] { colonist, partner });
            TestHost.SeedNextValue(0f, 0.25f);
            Host.Tick(60);
            Host.Spawn(colonist, Find.AnyPlayerHomeMap);
            Host.Spawn(partner, Find.AnyPlayerHomeMap);
        }

        // J7: completed quests unlock their secrets and opinion step by step, then the ending, whose high outcome keeps the colonist.
        [Fact]
        public void CompletedQuestsUnlockSecretsAndOpinionUpToAHighEndingThatKeepsTheColonist()
        {
            var unlocked = new List<string>();
            Action<Pawn, string> listener = (pawn, secret) => unlocked.Add(secret);
            SecretEvents.OnSecretReadyForChat += listener;
            try
            {
                var (colonist, partner, _) = TestHost.NewChain(partnersOpinion: 50);
                var system = SmartQuestGenerator.GetSideQuestSystem();
                var data = system.GetSideQuestData(colonist);
                for (int i = 0; i < 5; i++)
                {
                    var quest = Manager.ActiveQuests[i];
                    Assert.Equal(i, quest.SideQuestIndex);
                    Resolve(quest, colonist, partner);
                    Assert.True(quest.IsCompleted);
                    Assert.Equal(Math.Min(100, 80 + 5 * (i + 1)), colonist.relations.OpinionOf(partner));
                }
                var secrets = data.SideQuests.Select(q => q.Secret).ToList();
                Assert.Equal(secrets, unlocked);
                Assert.Equal(secrets, system.GetCompletedSecrets(colonist));

                var ending = Manager.ActiveQuests[5];
                Assert.Equal(("【结局】阿明 - 到达指定地点", true), (ending.QuestName, ending.IsEndingTask));
                Resolve(ending, colonist, partner);
                Assert.True(data.IsQuestChainComplete);
                string high = data.EndingTask.HighCompletion.Description;
                Assert.Equal(high, Find.LetterStack.LettersListForReading.Last().text);
                Assert.Equal("结局: " + high, system.GetCompletedSecrets(colonist).Last());
                Assert.True(colonist.Faction.IsPlayer);
                Assert.Equal(80, partner.relations.OpinionOf(colonist));
                Assert.InRange(colonist.story.traits.allTraits.Count, 1, 2);
            }
            finally
            {
                SecretEvents.OnSecretReadyForChat -= listener;
            }
        }

        [Fact]
        public void TheNextQuestWaitsUntilADailyCheckFindsItsOpinionThreshold()
        {
            var (colonist, partner, first) = TestHost.NewChain(opinion: 70);
            Manager.CompleteQuest(first);
            var second = Manager.ActiveQuests[1];
            Manager.CompleteQuest(second);
            Assert.Equal(80, colonist.relations.OpinionOf(partner));
            colonist.relations.SetBaseOpinion(partner, 74);
            Host.Tick(GenDate.TicksPerDay);
            Assert.Equal(2, Manager.ActiveQuests.Count);
            colonist.relations.SetBaseOpinion(partner, 75);
            Host.Tick(GenDate.TicksPerDay);
            Assert.Equal(("阿明 - 救助他人（医疗）", 2), (Manager.ActiveQuests[2].QuestName, Manager.ActiveQuests[2].SideQuestIndex));
        }

        /// <summary>A chain whose five quests are completed or failed as given, up to its ending quest.</summary>
        private static (Pawn colonist, Pawn partner, ActiveQuest ending) PlayToEnding(int completed, bool lockFate = false)
        {
            var (colonist, partner, _) = TestHost.NewChain(opinion: 100, partnersOpinion: 50);
            SmartQuestGeneratorSettings.Get().LockFate = lockFate;
            for (int i = 0; i < 5; i++)
            {
                if (i < completed) Manager.CompleteQuest(Manager.ActiveQuests[i]);
                else Manager.FailQuest(Manager.ActiveQuests[i], "放弃");
            }
            return (colonist, partner, Manager.ActiveQuests[5]);
        }

        private static bool Left(Pawn colonist, Pawn partner)
        {
            bool left = colonist.Faction.Name == "外来者联盟";
            bool remembered = partner.needs.mood.thoughts.memories.Memories.Any(m => m.def.defName == "SmartQuest_ColonistLeft" && m.otherPawn == colonist);
            Assert.Equal(left, remembered);
            return left;
        }

        /// <summary>Ends the quest as given and returns the colonist that the quest event it raises carries.</summary>
        private static Pawn EventColonist(Action end)
        {
            Pawn heard = null;
            QuestEventHandler handler = e => heard = e.Colonist;
            QuestEvents.RegisterHandler(handler);
            try { end(); }
            finally { QuestEvents.UnregisterHandler(handler); }
            return heard;
        }

        [Fact]
        public void EndingsPickTheHighOrLowOutcomeByCompletionsAndLockedFateKeepsTheColonist()
        {
            // High (4 of 5) and staying: traits from the list, never one that conflicts, and the partner's +30.
            var (colonist, partner, ending) = PlayToEnding(4);
            foreach (var name in new[] { "Psychopath", "Tough", "Nimble", "QuickSleeper", "GreatMemory", "NightOwl" })
                colonist.story.traits.GainTrait(new Trait(DefDatabase<TraitDef>.GetNamed(name)));
            Manager.CompleteQuest(ending);
            Assert.False(Left(colonist, partner));
            Assert.Equal("Brawler", colonist.story.traits.allTraits.Last().def.defName);
            Assert.Equal(7, colonist.story.traits.allTraits.Count);
            Assert.Equal(80, partner.relations.OpinionOf(colonist));

            // Low (3 of 5) and leaving: a non-hostile faction, the partner's memory, no traits; the event still carries the colonist.
            (colonist, partner, ending) = PlayToEnding(3);
            Assert.Same(colonist, EventColonist(() => Manager.CompleteQuest(ending)));
            Assert.True(Left(colonist, partner));
            Assert.Equal("阿明已离开殖民地，加入了外来者联盟", Messages.Snapshot().Last());
            Assert.Equal(50 + 30 - 20, partner.relations.OpinionOf(colonist));
            Assert.Empty(colonist.story.traits.allTraits);

            // A failed ending takes the low outcome even after five completions, without the +30.
            (colonist, partner, ending) = PlayToEnding(5);
            Assert.Same(colonist, EventColonist(() => Manager.FailQuest(ending, "任务超时")));
            Assert.Equal(ending.CompletionMessage, Find.LetterStack.LettersListForReading.Last().text);
            Assert.True(Left(colonist, partner));
            Assert.Equal(50 - 20, partner.relations.OpinionOf(colonist));

            // 锁定命运 keeps a colonist whose outcome would send them away.
            (colonist, partner, ending) = PlayToEnding(3, lockFate: true);
            Manager.CompleteQuest(ending);
            Assert.False(Left(colonist, partner));
            Assert.Equal("阿明的命运已被锁定，将继续留在殖民地", Messages.Snapshot().Last());
        }

        [Fact]
        public void AbandoningTheEndingAppliesTheLowOutcomesDepartureUnlessFateIsLocked()
        {
            var (colonist, partner, ending) = PlayToEnding(5);
            Assert.Same(colonist, EventColonist(() => Manager.AbandonQuest(ending)));
            Assert.True(Left(colonist, partner));
            Assert.Equal(ending.CompletionMessage, Find.LetterStack.LettersListForReading.Last().text);
            Assert.DoesNotContain(ending, Manager.ActiveQuests);

            (colonist, partner, ending) = PlayToEnding(5, lockFate: true);
            Manager.AbandonQuest(ending);
            Assert.False(Left(colonist, partner));
            Assert.Contains("阿明的命运已被锁定，将继续留在殖民地", Messages.Snapshot());
        }

        // J8: with 调试模式 off the daily check starts a chain for the colonist with a close partner and unlocks it day by day.
        [Fact]
        public void AutoModeStartsAChainForAColonistWithAClosePartnerAndUnlocksItDayByDay()
        {
            using var server = TestHost.StartChatServer(TestHost.ReplyFile);
            var (colonist, partner) = TestHost.NewGame(partnersOpinion: 60);
            TestHost.UseChatServer(server);
            SmartQuestGeneratorSettings.Get().DebugMode = false;

            Host.Tick(GenDate.TicksPerDay);
            var first = TestHost.TickUntilFirstQuest();
            Assert.Equal("阿明 - 搜集资源", first.QuestName);
            Assert.Contains("自动为阿明生成了支线任务链", Messages.Snapshot());
            var data = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist);
            int availableAt = data.NextQuestAvailableTick;
            // Placed during the last 60 ticks, with a wait of one or two days.
            Assert.InRange(availableAt - Find.TickManager.TicksGame, GenDate.TicksPerDay - 60, 2 * GenDate.TicksPerDay);

            Manager.CompleteQuest(first);
            partner.relations.SetBaseOpinion(colonist, 70);
            while (Manager.ActiveQuests.Count == 1)
            {
                Host.Tick(60);
                Assert.InRange(Find.TickManager.TicksGame, 0, availableAt + GenDate.TicksPerDay);
            }
            Assert.True(Find.TickManager.TicksGame >= availableAt);
            Assert.Equal("阿明 - 攻打指定地点", Manager.ActiveQuests[1].QuestName);
            // The lock on 阿明's chain keeps the now eligible 小雪 from getting a chain of her own.
            Assert.Null(SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(partner));
        }
    }
}
