/*
 * Final task of a quest chain, holding two prepared outcomes, one for high and one for low
 * completion. Each outcome has a description and says whether the colonist stays in the colony.
 * Both outcomes are deep-saved with the task.
 */
using System;
using RimWorld;
using Verse;

namespace SmartQuestGenerator
{
    /// <summary>
    /// 结局任务条目
    /// </summary>
    public class EndingTask : IExposable
    {
        public string Task = "";
        public SideQuestType Type;       // 精确类型
        /// <summary>
        /// Both outcomes start as empty instances, so neither is null before the content is filled
        /// in.
        /// </summary>
        public EndingOutcome HighCompletion = new EndingOutcome();
        public EndingOutcome LowCompletion = new EndingOutcome();
        public bool IsGenerated;
        public bool IsCompleted;
        public bool IsFailed;

        public void ExposeData()
        {
            Scribe_Values.Look(ref Task, "task");
            Scribe_Values.Look(ref Type, "type", SideQuestType.None);
            Scribe_Deep.Look(ref HighCompletion, "highCompletion");
            Scribe_Deep.Look(ref LowCompletion, "lowCompletion");
            Scribe_Values.Look(ref IsGenerated, "generated", false);
            Scribe_Values.Look(ref IsCompleted, "completed", false);
            Scribe_Values.Look(ref IsFailed, "failed", false);
        }
    }

    /// <summary>
    /// 结局结果
    /// </summary>
    public class EndingOutcome : IExposable
    {
        public string Description = "";
        /// <summary>
        /// Defaults to true both in a new instance and when a save lacks the key.
        /// </summary>
        public bool StayInColony = true;

        public void ExposeData()
        {
            Scribe_Values.Look(ref Description, "description");
            Scribe_Values.Look(ref StayInColony, "stayInColony", true);
        }
    }
}
