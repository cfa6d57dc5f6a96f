/*
 * Drives side-quest sites through game ticks and checks how each quest ends. Gathering needs a
 * caravan on the site's tile, attacking needs the site's hostiles dead or downed, rescuing rolls
 * once on the best medical level present, and a timed-out site fails its quest. Each test builds a
 * chain with TestHost.NewChain, moves the colonist and partner with Host, then ticks 60 at a time
 * and reads the quest, the chain data, letters and messages. Completed and failed quests both
 * advance the chain, so ActiveQuests at index 1 and 2 hold the following quests.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class QuestResolutionTests
    {
        /// <summary>
        /// Finds the newest letter whose label starts with the prefix; Last throws if none matches,
        /// so a missing letter fails the test.
        /// </summary>
        private static Letter LastLetter(string prefix) => Find.LetterStack.LettersListForReading.Last(l => l.label.StartsWith(prefix));

        // J6: the ticks resolve each site quest by its type's rule, with its letter, site cleanup and chain step.
        [Fact]
        public void TicksResolveGatherByCaravanAttackByClearedMapAndRescueBySkillRoll()
        {
            // NewChain returns the first quest, the gather one, together with its world site.
            var (colonist, partner, gather) = TestHost.NewChain();
            var data = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist);
            // A caravan holding both pawns on the site's tile is what resolves a gather quest; no
            // map is entered.
            Host.FormCaravan(gather.QuestSite.Tile, colonist, partner);
            Host.Tick(60);
            Assert.True(gather.IsCompleted);
            Assert.True(data.SideQuests[0].IsCompleted);
            // Resolution removes the site, and the letter's text is the chain step's stored
            // Result.
            Assert.False(gather.QuestSite.Spawned);
            Assert.Equal(("任务完成: 阿明 - 搜集资源", data.SideQuests[0].Result), (LastLetter("任务完成").label, LastLetter("任务完成").text));

            var attack = QuestManager.Instance.ActiveQuests[1];
            Assert.Equal(SideQuestType.AttackLocation, attack.QuestType);
            Assert.True(attack.QuestSite.Faction.HostileTo(Faction.OfPlayer));
            // Two hostiles spawn on the entered map; while both stand, the next check leaves the
            // quest open.
            var map = Host.EnterSite(attack.QuestSite, new[] { colonist, partner }, hostiles: 2);
            Host.Tick(60);
            Assert.False(attack.IsCompleted);
            var enemies = map.mapPawns.AllPawns.Where(p => !p.IsColonist).ToList();
            // One dead and one downed is enough, so downed enemies count as cleared.
            enemies[0].Dead = true;
            enemies[1].Downed = true;
            Host.Tick(60);
            Assert.True(attack.IsCompleted);
            Assert.True(data.SideQuests[1].IsCompleted);

            var rescue = QuestManager.Instance.ActiveQuests[2];
            Assert.Equal(SideQuestType.RescueMedical, rescue.QuestType);
            // Level 17 with the seeded pair 0.75 and 0.9 is a passing roll, the same case the band
            // test below checks.
            partner.skills.GetSkill(SkillDefOf.Medicine).Level = 17;
            Host.EnterSite(rescue.QuestSite, new[] { colonist, partner });
            TestHost.SeedNextValue(0.75f, 0.9f);
            Host.Tick(60);
            Assert.True(rescue.IsCompleted);
            // Three completions are counted across the three quest types.
            Assert.Equal(3, data.CompletedCount);
        }

        [Fact]
        public void QuestsStayOpenWithARejectNamingWhoIsMissingFromTheCaravanOrTheSiteMap()
        {
            // Each attempt below lacks someone, and the message names exactly who is missing; the
            // quest stays open through all of them.
            var (colonist, partner, gather) = TestHost.NewChain();
            Host.FormCaravan(gather.QuestSite.Tile, colonist);
            Host.Tick(60);
            Assert.Equal("任务'阿明 - 搜集资源'无法进行：需要小雪参与任务", Messages.Snapshot().Last());
            Host.Spawn(colonist, Find.AnyPlayerHomeMap);
            // A caravan of an unrelated colonist on the tile counts as neither pawn, so both names
            // appear.
            var caravan = Host.FormCaravan(gather.QuestSite.Tile, Host.MakeColonist("老李"));
            Host.Tick(60);
            Assert.Equal("任务'阿明 - 搜集资源'无法进行：需要阿明和小雪参与任务", Messages.Snapshot().Last());
            // The caravan is removed so that only the site map is checked next.
            Find.WorldObjects.Remove(caravan);
            Host.EnterSite(gather.QuestSite, new[] { partner });
            Host.Tick(60);
            Assert.Equal("任务'阿明 - 搜集资源'无法进行：需要阿明参与任务", Messages.Snapshot().Last());
            Assert.False(gather.IsCompleted);

            // Entering the colonist after the partner completes the quest, so presence on the site
            // map counts like the caravan.
            Host.EnterSite(gather.QuestSite, new[] { colonist });
            Host.Tick(60);
            Assert.True(gather.IsCompleted);
            var attack = QuestManager.Instance.ActiveQuests[1];
            // An attack site entered by nobody gets the combat wording of the same message.
            Host.EnterSite(attack.QuestSite, new Pawn[0]);
            Host.Tick(60);
            Assert.Equal("任务'阿明 - 攻打指定地点'无法进行：需要阿明和小雪参与战斗", Messages.Snapshot().Last());
            Assert.False(attack.IsCompleted);
        }

        [Fact]
        public void RescueRollsOnceBothAreThereAtTheBandRateOfTheBestLevelOnTheMap()
        {
            // A roll between two bands' rates fails one level below the band's edge and succeeds at it.
            foreach (var (below, edge, low, high) in new[] { (9, 10, 0.25f, 0.5f), (14, 15, 0.5f, 0.75f), (16, 17, 0.75f, 0.9f) })
            {
                foreach (int level in new[] { below, edge })
                {
                    // Each level gets a fresh game so one roll's SkillChecked state cannot carry
                    // over.
                    var (colonist, partner) = TestHost.NewGame();
                    partner.skills.GetSkill(SkillDefOf.Medicine).Level = level;
                    var quest = QuestManager.Instance.CreateQuest(SideQuestType.RescueMedical, "阿明 - 救助他人（医疗）", "救治商人", "商人活了下来", "阿明", 2, false, "小雪");
                    // With only the colonist present, no roll is made yet.
                    Host.EnterSite(quest.QuestSite, new[] { colonist });
                    Host.Tick(60);
                    Assert.False(quest.SkillChecked);
                    Host.EnterSite(quest.QuestSite, new[] { partner });
                    // Values are seeded just before the tick that has both pawns there, so the
                    // single roll uses them; for (9, 10, 0.25, 0.5), level 9 fails and level 10
                    // completes.
                    TestHost.SeedNextValue(low, high);
                    Host.Tick(60);
                    Assert.True(quest.SkillChecked);
                    Assert.Equal(level == edge, quest.IsCompleted);
                    Assert.Equal(level != edge, quest.IsFailed);
                    if (quest.IsFailed) Assert.Equal("小雪的医疗检定失败", LastLetter("任务失败").text);
                }
            }
        }

        [Fact]
        public void ASiteThatTimesOutFailsItsQuestWhichStillSettlesTheStep()
        {
            var (colonist, partner, quest) = TestHost.NewChain();
            var timeout = quest.QuestSite.GetComponent<TimeoutComp>();
            // One tick before the timeout, the quest is still open.
            Host.Tick(timeout.TicksLeft - 1);
            Assert.False(quest.IsFailed);
            Host.Tick(1); // the game removes the map-less site once its timeout has passed
            Assert.False(quest.QuestSite.Spawned);
            // The quest check notices the removed site within the next 60-tick window.
            Host.Tick(59);
            Assert.True(quest.IsFailed);
            Assert.Equal(("任务失败: 阿明 - 搜集资源", "任务超时"), (LastLetter("任务失败").label, LastLetter("任务失败").text));
            var data = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist);
            Assert.True(data.SideQuests[0].IsFailed);
            // The failure leaves the completed count at 0 and the opinion at 80, yet the next
            // quest still starts.
            Assert.Equal((0, 80), (data.CompletedCount, colonist.relations.OpinionOf(partner)));
            Assert.Equal("阿明 - 攻打指定地点", QuestManager.Instance.ActiveQuests[1].QuestName);
        }

        // J13: a registered handler hears each quest created, completed and failed.
        [Fact]
        public void ARegisteredHandlerReceivesTaskCreatedCompletedAndFailed()
        {
            // RegisterHandler is static, so the handler is removed in finally to keep it from
            // hearing later tests.
            var heard = new List<QuestEventArgs>();
            QuestEventHandler handler = heard.Add;
            QuestEvents.RegisterHandler(handler);
            try
            {
                var (colonist, partner, gather) = TestHost.NewChain();
                Host.FormCaravan(gather.QuestSite.Tile, colonist, partner);
                Host.Tick(60);
                var attack = QuestManager.Instance.ActiveQuests[1];
                // Running the attack site's timeout out fails that quest.
                Host.Tick(attack.QuestSite.GetComponent<TimeoutComp>().TicksLeft);
                var rescue = QuestManager.Instance.ActiveQuests[2];
                // A quest's successor is announced before the ended quest's own event: the
                // attack's creation precedes the gather's completion, and the rescue's creation
                // precedes the attack's failure.
                Assert.Equal(new[]
                {
                    (QuestEventType.TaskCreated, gather, "已开始新任务: 阿明 - 搜集资源"),
                    (QuestEventType.TaskCreated, attack, "已开始新任务: 阿明 - 攻打指定地点"),
                    (QuestEventType.TaskCompleted, gather, gather.CompletionMessage),
                    (QuestEventType.TaskCreated, rescue, "已开始新任务: 阿明 - 救助他人（医疗）"),
                    (QuestEventType.TaskFailed, attack, "任务失败: 阿明 - 攻打指定地点 (任务超时)"),
                }, heard.Select(e => (e.EventType, e.Quest, e.Message)));
                // Every event carries the chain's colonist, not the partner.
                Assert.All(heard, e => Assert.Same(colonist, e.Colonist));
            }
            finally
            {
                QuestEvents.UnregisterHandler(handler);
            }
        }
    }
}
