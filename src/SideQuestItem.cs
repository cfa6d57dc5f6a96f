/*
 * One entry in a colonist's quest chain, saved with the game through ExposeData. It carries the
 * task text, its type, the result and secret texts, its position in the chain, and flags for
 * generated, completed and failed.
 */
using System;
using RimWorld;
using Verse;

namespace SmartQuestGenerator
{
    /// <summary>
    /// 支线任务条目
    /// </summary>
    public class SideQuestItem : IExposable
    {
        public string Task = "";
        public SideQuestType Type;       // 精确类型
        public string Result = "";       // 完成后的结果叙述
        public string Secret = "";       // 殖民者秘密叙述（完成后注入 RimTalk）
        public int Order;                // 顺序编号 (1-5)
        public bool IsGenerated;         // 是否已生成
        public bool IsCompleted;         // 是否已完成
        public bool IsFailed;            // 是否失败（救助任务 NPC 死亡）

        public void ExposeData()
        {
            Scribe_Values.Look(ref Task, "task");
            // A save without this key loads as None, which IsRescueType treats as not a rescue.
            Scribe_Values.Look(ref Type, "type", SideQuestType.None);
            Scribe_Values.Look(ref Result, "result");
            Scribe_Values.Look(ref Secret, "secret");
            Scribe_Values.Look(ref Order, "order");
            Scribe_Values.Look(ref IsGenerated, "generated", false);
            Scribe_Values.Look(ref IsCompleted, "completed", false);
            Scribe_Values.Look(ref IsFailed, "failed", false);
        }

        /// <summary>
        /// True only for the four rescue variants, which are also the only types GetSkillDef maps
        /// to a skill.
        /// </summary>
        public bool IsRescueType =>
            Type == SideQuestType.RescueSocial ||
            Type == SideQuestType.RescueIntellectual ||
            Type == SideQuestType.RescueMelee ||
            Type == SideQuestType.RescueMedical;
    }
}
