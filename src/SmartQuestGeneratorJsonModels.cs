/*
 * Data contracts for the AI's JSON reply: a list of side quests and one ending task with high and
 * low completion outcomes. JSON keys are bound through the snake_case names in DataMember. Quest
 * types stay raw strings here; ParseFromChinese is the parser for such strings. AIResponseData
 * implements RimTalk's IJsonData, with GetText giving a short summary.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using RimTalk.Data;

namespace SmartQuestGenerator
{
    /// <summary>
    /// AI响应数据模型 - 使用RimTalk的IJsonData接口
    /// </summary>
    [DataContract]
    public class AIResponseData : IJsonData
    {
        [DataMember(Name = "side_quests")]
        public List<AIQuestItemData> side_quests { get; set; } = new List<AIQuestItemData>();

        /// <summary>
        /// Has no initializer, unlike side_quests, so it is null whenever nothing assigns it.
        /// </summary>
        [DataMember(Name = "ending_task")]
        public AIEndingTaskData ending_task { get; set; }

        /// <summary>
        /// Reports only the number of side quests, for example "Received 5 quests"; the ending task
        /// is not mentioned.
        /// </summary>
        public string GetText()
        {
            if (side_quests == null) return "No quests";
            return $"Received {side_quests.Count} quests";
        }
    }

    /// <summary>
    /// 支线任务条目数据（精确化后的数据模型）
    /// </summary>
    [DataContract]
    public class AIQuestItemData
    {
        [DataMember(Name = "task")]
        public string task { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }

        [DataMember(Name = "result")]
        public string result { get; set; }

        [DataMember(Name = "secret")]
        public string secret { get; set; }
    }

    /// <summary>
    /// 结局任务条目数据（精确化后的数据模型）
    /// </summary>
    [DataContract]
    public class AIEndingTaskData
    {
        [DataMember(Name = "task")]
        public string task { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }

        [DataMember(Name = "ending_high_completion")]
        public AIEndingOutcomeData ending_high_completion { get; set; }

        [DataMember(Name = "ending_low_completion")]
        public AIEndingOutcomeData ending_low_completion { get; set; }
    }

    /// <summary>
    /// 结局结果数据
    /// </summary>
    [DataContract]
    public class AIEndingOutcomeData
    {
        [DataMember(Name = "description")]
        public string description { get; set; }

        /// <summary>
        /// A missing key leaves this false, the opposite of EndingOutcome's default of true.
        /// </summary>
        [DataMember(Name = "stay_in_colony")]
        public bool stay_in_colony { get; set; }
    }
}
