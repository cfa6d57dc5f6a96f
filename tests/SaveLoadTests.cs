/*
 * Saves a chain one quest in, loads it into a fresh game, and checks that the main tab draws the
 * same strings and that resolution and quest numbering carry on.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class SaveLoadTests
    {
        // J12: a chain in progress saves and loads into a fresh game, which shows the same quests and goes on resolving them.
        [Fact]
        public void AChainInProgressLoadsIntoAFreshGameThatShowsTheSameQuestsAndGoesOn()
        {
            var (colonist, partner, gather) = TestHost.NewChain();
            Host.EnterSite(gather.QuestSite, new[] { colonist, partner });
            Host.Tick(60);
            var tab = DefDatabase<MainButtonDef>.GetNamed("SmartQuests");
            MainTabsRoot.ToggleTab(tab);
            UIInput.Frame();
            var shown = UIInput.Drawn.ToList();

            (colonist, partner) = TestHost.SaveAndLoad();
            MainTabsRoot.ToggleTab(tab);
            UIInput.Frame();
            Assert.Equal(shown, UIInput.Drawn);

            var attack = QuestManager.Instance.ActiveQuests[1];
            Host.EnterSite(attack.QuestSite, new[] { colonist, partner });
            Host.Tick(60);
            Assert.True(attack.IsCompleted);
            Assert.Equal(2, SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist).CompletedCount);
            var rescue = QuestManager.Instance.ActiveQuests[2];
            // The id SQG_2 fits its place as the chain's third quest, so numbering carried across
            // the load.
            Assert.Equal(("SQG_2", "阿明 - 救助他人（医疗）"), (rescue.QuestId, rescue.QuestName));
        }
    }
}
