/*
 * Loads the mod through the test host in a single test and checks what loading must leave behind.
 * That covers one shared settings object, a Harmony postfix on the persona editor, variables and a
 * backstory hook registered with RimTalk, thought and main-button defs, and Chinese text for the
 * quest board's keys. Each check reads global state (Harmony, the RimTalk registries, DefDatabase,
 * translations), so all of them depend on TestHost.LoadMod having run first.
 */
using System.Linq;
using HarmonyLib;
using RimTalk.API;
using RimTalk.UI;
using RimWorld;
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class ModLoadTests
    {
        // J1: the game loads the mod from its folder.
        [Fact]
        public void LoadingTheModReachesSettingsPatchesTheEditorRegistersWithRimTalkAndLoadsItsData()
        {
            DefDatabase<ThoughtDef>.Clear(); // as after a restart, before any memory has built a def at run time
            TestHost.LoadMod();

            var settings = SmartQuestGeneratorSettings.Get();
            Assert.NotNull(settings);
            // A second call must return the same object, so Get hands back the loaded settings
            // rather than building new ones.
            Assert.Same(settings, SmartQuestGeneratorSettings.Get());

            var patches = Harmony.GetPatchInfo(typeof(PersonaEditorWindow).GetMethod(nameof(PersonaEditorWindow.DoWindowContents)));
            // The postfix must be owned by the mod's Harmony id and its method must be declared in
            // PersonaEditorWindow_Patch, so a postfix from another owner does not pass.
            Assert.Contains(patches.Postfixes, p => p.owner == "com.smartquestgenerator" && p.PatchMethod.DeclaringType == typeof(PersonaEditorWindow_Patch));

            // Names are sorted before comparing, so registration order does not matter, but an
            // extra or missing variable under the mod id fails.
            Assert.Equal(new[] { "sqg_partner_secrets", "sqg_quest_status", "sqg_secrets" },
                RimTalkPromptAPI.Variables.Where(v => v.ModId == "smartquestgenerator").Select(v => v.Name).OrderBy(n => n));
            Assert.Contains(ContextHookRegistry.Hooks, h => h.ModId == "smartquestgenerator"
                && h.Category == ContextCategories.Pawn.Backstory && h.Operation == ContextHookRegistry.HookOperation.Append);

            var left = DefDatabase<ThoughtDef>.GetNamed("SmartQuest_ColonistLeft");
            Assert.True(left.IsSocial);
            // Single() fails unless the def has exactly one stage.
            Assert.True(left.stages.Single().baseOpinionOffset < 0f);
            foreach (var (name, mood) in new[] { ("SmartQuest_EndingReward_Positive", 2f), ("SmartQuest_EndingReward_Negative", -2f) })
            {
                var reward = DefDatabase<ThoughtDef>.GetNamed(name);
                // One tuple compares the thought class and both stack limits, 10 each, for the
                // positive and negative reward alike.
                Assert.Equal((typeof(Thought_MemorySocial), 10, 10), (reward.thoughtClass, reward.stackLimit, reward.stackLimitForSameOtherPawn));
                Assert.Equal((mood, 0f), (reward.stages.Single().baseMoodEffect, reward.stages.Single().baseOpinionOffset));
            }
            Assert.Contains(DefDatabase<MainButtonDef>.AllDefsListForReading, d => d.tabWindowClass == typeof(MainTabWindow_SmartQuests));
            // These only pass if the mod's language data was loaded with it, since Translate must
            // yield the Chinese text.
            Assert.Equal("任务公告板", "SmartQuestGenerator.QuestBoard.Title".Translate().ToString());
            Assert.Equal("暂无任务", "SmartQuestGenerator.QuestBoard.NoQuests".Translate().ToString());
            Assert.Equal("关闭", "SmartQuestGenerator.QuestBoard.Close".Translate().ToString());
        }
    }
}
