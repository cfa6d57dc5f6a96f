/*
 * Gives colonists social memories for two quest events: another colonist leaving, and a positive
 * or negative opinion change. The leaving memory needs a def that is already loaded and is skipped
 * with a warning otherwise. The opinion memory uses a def fetched once per sign; if none is
 * loaded, one is built in code, registered and held in a static field. Both entry points ignore
 * null pawns and pawns without a memory handler, and they log exceptions instead of rethrowing
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;

namespace SmartQuestGenerator
{
    /// <summary>
    /// 支线任务记忆系统
    /// 负责给参与任务者添加记忆
    /// </summary>
    public static class MemorySystem
    {
        // ThoughtDef 缓存
        private static ThoughtDef positiveOpinionThoughtDef;
        /// <summary>
        /// Cached per sign in static fields, so the values outlive any single game. Once a field is
        /// set, the DefDatabase is not consulted again for that sign.
        /// </summary>
        private static ThoughtDef negativeOpinionThoughtDef;

        /// <summary>
        /// 添加"有人离队"的记忆
        /// </summary>
        public static void AddColonistLeavingMemory(Pawn pawn, Pawn colonistWhoLeft)
        {
            if (pawn == null || colonistWhoLeft == null) return;

            try
            {
                // 使用MOD定义的ThoughtDef
                var thoughtDef = DefDatabase<ThoughtDef>.GetNamedSilentFail("SmartQuest_ColonistLeft");
                // The def is looked up by name without throwing. If it is absent, the method warns
                // and adds nothing.
                if (thoughtDef == null)
                {
                    Log.Warning("[SmartQuestGenerator] SmartQuest_ColonistLeft ThoughtDef not found, cannot add memory");
                    return;
                }

                var memories = pawn.needs?.mood?.thoughts?.memories;

                if (memories == null) return;

                // 先移除旧记忆，防止重复叠加
                var existingThoughts = memories.Memories
                    .Where(m => m.def == thoughtDef && m.otherPawn == colonistWhoLeft)
                    .ToList();
                // ToList takes a snapshot of the matches before any removal changes the
                // collection. Memories with the same def about other colonists are left in place.
                foreach (var existing in existingThoughts)
                {
                    memories.RemoveMemory(existing);
                }

                // 添加新记忆
                memories.TryGainMemory(thoughtDef, colonistWhoLeft);

                Log.Message($"[SmartQuestGenerator] Added 'colonist left' memory to {pawn.LabelShort} for {colonistWhoLeft.LabelShort}");
            }
            catch (System.Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] Error adding leaving memory: {ex}");
            }
        }

        /// <summary>
        /// 添加好感度变化记忆
        /// </summary>
        public static void AddOpinionChangeMemory(Pawn pawn, Pawn otherPawn, float opinionChange)
        {
            if (pawn == null || otherPawn == null) return;
            // A change of exactly zero adds nothing. Any positive value selects the positive def
            // and any negative value the negative one.
            if (opinionChange == 0f) return;

            try
            {
                // 获取或创建 ThoughtDef
                var thoughtDef = GetOrCreateOpinionChangeThoughtDef(opinionChange > 0f);
                if (thoughtDef == null)
                {
                    Log.Warning("[SmartQuestGenerator] 无法获取好感度变化 ThoughtDef");
                    return;
                }

                var memories = pawn.needs?.mood?.thoughts?.memories;

                if (memories == null)
                {
                    Log.Warning($"[SmartQuestGenerator] {pawn.LabelShort} 没有记忆系统");
                    return;
                }

                // The cast requires the def's thought class to be Thought_MemorySocial; a def with
                // another class throws here and ends in the catch below. The memory's opinion
                // offset is set to the caller's value.
                var thought = (Thought_MemorySocial)ThoughtMaker.MakeThought(thoughtDef);
                thought.otherPawn = otherPawn;
                thought.opinionOffset = opinionChange;
                memories.TryGainMemory(thought, otherPawn);

                // The +0;-0 format prints a sign and rounds to a whole number, e.g. 5.4 prints as
                // +5 and -3 as -3.
                Log.Message($"[SmartQuestGenerator] 为 {pawn.LabelShort} 添加了对 {otherPawn.LabelShort} 的好感度变化: {opinionChange:+0;-0}");
            }
            catch (System.Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] 添加好感度变化记忆失败: {ex}");
            }
        }

        /// <summary>
        /// 获取或创建好感度变化 ThoughtDef
        /// </summary>
        private static ThoughtDef GetOrCreateOpinionChangeThoughtDef(bool positive)
        {
            // 优先从缓存返回
            if (positive && positiveOpinionThoughtDef != null) return positiveOpinionThoughtDef;
            if (!positive && negativeOpinionThoughtDef != null) return negativeOpinionThoughtDef;

            string defName = positive ? "SmartQuest_EndingReward_Positive" : "SmartQuest_EndingReward_Negative";
            // A def already in the database under this name is used in preference to building one.
            var thoughtDef = DefDatabase<ThoughtDef>.GetNamedSilentFail(defName);
            if (thoughtDef != null)
            {
                if (positive) positiveOpinionThoughtDef = thoughtDef;
                else negativeOpinionThoughtDef = thoughtDef;
                return thoughtDef;
            }

            // 创建新的 ThoughtDef
            thoughtDef = new ThoughtDef
            {
                defName = defName,
                thoughtClass = typeof(Thought_MemorySocial),
                durationDays = 9999f,
                stackLimit = 10,
                stackLimitForSameOtherPawn = 10
            };

            // The built def lasts 9999 days and stacks up to 10 times, also per other pawn. Its
            // single stage has a mood effect of +2 or -2 and no base opinion offset, so opinion
            // comes only from each memory's own offset.
            var stage = new ThoughtStage
            {
                label = positive ? "任务羁绊" : "任务阴影",
                labelSocial = positive ? "任务羁绊" : "任务阴影",
                description = positive ? "完成了支线任务后的深厚羁绊" : "支线任务留下的阴影",
                baseMoodEffect = positive ? 2f : -2f,
                baseOpinionOffset = 0f
            };

            thoughtDef.stages = new List<ThoughtStage> { stage };

            // 使用反射设置 IsSocial 属性
            var isSocialProp = typeof(ThoughtDef).GetProperty("IsSocial");
            // The property is set only if it exists and has a setter; otherwise the def stays as
            // built.
            if (isSocialProp != null && isSocialProp.CanWrite)
            {
                isSocialProp.SetValue(thoughtDef, true);
            }

            // 注册到 DefDatabase
            try
            {
                // If registration throws, the def is still cached and returned, so later calls
                // reuse it without trying to register it again.
                DefDatabase<ThoughtDef>.Add(thoughtDef);
            }
            catch (System.Exception ex)
            {
                Log.Warning("[SmartQuestGenerator] 无法注册 ThoughtDef: " + ex.Message);
            }

            // 缓存已创建的 ThoughtDef
            if (positive) positiveOpinionThoughtDef = thoughtDef;
            else negativeOpinionThoughtDef = thoughtDef;

            return thoughtDef;
        }
    }
}
