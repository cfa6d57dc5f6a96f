/*
 * Static holder that gives any code a global handle to the current game's side quest system, and
 * applies every Harmony patch in the assembly once at startup.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace SmartQuestGenerator
{
    /// <summary>
    /// SmartQuestGenerator - AI支线任务生成系统
    /// </summary>
    [StaticConstructorOnStartup]
    public static class SmartQuestGenerator
    {
        /// <summary>
        /// Null until the game component publishes a system on new game, load or post-load.
        /// </summary>
        private static SideQuestSystem _sideQuestSystem;

        public static SideQuestSystem GetSideQuestSystem() => _sideQuestSystem;

        static SmartQuestGenerator()
        {
            var harmony = new Harmony("com.smartquestgenerator");
            harmony.PatchAll();
            Log.Message("[SmartQuestGenerator] Initialized");
        }

        public static void SetSideQuestSystem(SideQuestSystem system)
        {
            _sideQuestSystem = system;
        }
    }
}
