using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class QuestWindowTests
    {
        // J9: the main tab lists running and ended quests, jumps to a quest's site and abandons a quest with its site.
        [Fact]
        public void MainTabListsRunningAndEndedQuestsJumpsToTheSiteAndAbandonsAQuestWithItsSite()
        {
            var (colonist, partner, gather) = TestHost.NewChain();
            Host.EnterSite(gather.QuestSite, new[] { colonist, partner });
            Host.Tick(60);
            var attack = QuestManager.Instance.ActiveQuests[1];
            var ended = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist).SideQuests[0];

            MainTabsRoot.ToggleTab(DefDatabase<MainButtonDef>.GetNamed("SmartQuests"));
            Mouse.Position = new Vector2(100f, 170f); // over the ended row's description
            UIInput.Frame();
            Mouse.Position = new Vector2(-1f, -1f);
            Assert.Equal(new[] { "支线任务", "任务公告板",
                "进行中的任务", "●", "阿明 - 攻打指定地点 (攻打指定地点)", attack.QuestDescription, "1/5 任务完成", "5.0天", "必须: 阿明、小雪", "显示位置", "放弃",
                "已结束的任务", "✓", "阿明 - 搜集资源 (搜集资源)", gather.QuestDescription, "任务: " + ended.Task, "结果: " + ended.Result,
                gather.QuestDescription + "\n\n【结果】\n" + ended.Result }, UIInput.Drawn);

            UIInput.Click("显示位置");
            UIInput.Frame();
            Assert.Same(attack.QuestSite, CameraJumper.LastTarget.WorldObject);

            UIInput.Click("放弃");
            UIInput.Frame();
            Assert.DoesNotContain(attack, QuestManager.Instance.ActiveQuests);
            Assert.False(attack.QuestSite.Spawned);
            Assert.Contains(Find.LetterStack.LettersListForReading, l => l.label == "任务失败: 阿明 - 攻打指定地点" && l.text == "任务已放弃");
        }

        // J9: ended rows, a failed one with a long stored result first, draw their text below the description and within the scroll range.
        [Fact]
        public void EndedRowsDrawTheirTextBelowTheDescriptionAndWithinTheScrollRange()
        {
            var (colonist, _, first) = TestHost.NewChain();
            var sideQuests = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist).SideQuests;
            sideQuests[0].Result = string.Concat(Enumerable.Repeat(sideQuests[0].Result, 10));
            QuestManager.Instance.FailQuest(first, "任务超时");
            var second = QuestManager.Instance.ActiveQuests[1];
            QuestManager.Instance.CompleteQuest(second);

            MainTabsRoot.ToggleTab(DefDatabase<MainButtonDef>.GetNamed("SmartQuests"));
            UIInput.Frame();
            Assert.Equal(new[] { "任务: " + sideQuests[1].Task, "结果: " + sideQuests[1].Result }, UIInput.Drawn.Skip(UIInput.Drawn.Count - 2));
            var description = UIInput.DrawnRects[UIInput.Drawn.IndexOf(first.QuestDescription)];
            Assert.True(UIInput.DrawnRects[UIInput.Drawn.IndexOf("任务: " + sideQuests[0].Task)].y >= description.yMax);
        }

        // J10: the main tab's button opens the quest board, which shows its translated title and the running quests or its empty text, and closes on its button.
        [Fact]
        public void QuestBoardOpensFromTheMainTabShowsRunningQuestsOrItsEmptyTextAndClosesOnItsButton()
        {
            TestHost.NewGame();
            OpenQuestBoard();
            Assert.Equal(new[] { "任务公告板", "暂无任务", "关闭" }, UIInput.Drawn);

            var (_, _, quest) = TestHost.NewChain();
            OpenQuestBoard();
            Assert.Equal(new[] { "任务公告板", "阿明 - 搜集资源", "搜集资源", "5.0天", quest.QuestDescription.Substring(0, 77) + "...", "显示位置", "关闭" }, UIInput.Drawn);
            UIInput.Click("显示位置");
            UIInput.Frame();
            Assert.Same(quest.QuestSite, CameraJumper.LastTarget.WorldObject);
            UIInput.Click("关闭");
            UIInput.Frame();
            Assert.Null(Find.WindowStack.WindowOfType<Dialog_QuestBoard>());
        }

        /// <summary>Clicks the board's button in the main tab, then closes the tab so that only the board draws.</summary>
        private static void OpenQuestBoard()
        {
            var tab = DefDatabase<MainButtonDef>.GetNamed("SmartQuests");
            MainTabsRoot.ToggleTab(tab);
            UIInput.Click("任务公告板");
            UIInput.Frame();
            MainTabsRoot.ToggleTab(tab);
            UIInput.Frame();
        }
    }
}
