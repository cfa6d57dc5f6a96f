/*
 * Holds the mod's saved AI connection and gameplay options as a ModSettings object, which is
 * written and read back through ExposeData. The settings window in SmartQuestGeneratorMod reads
 * and writes the public fields directly. ApplyPreset swaps in a provider's address and model.
 * Callers use Get to reach the shared instance, IsValid to check whether a request can be
 * attempted, and GetModel to get a model name even when the field is blank.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace SmartQuestGenerator
{
    public class SmartQuestGeneratorSettings : ModSettings
    {
        public SQGAIProvider Provider = SQGAIProvider.SiliconFlow;

        public string ApiKey = "";

        public string BaseUrl = "https://api.siliconflow.cn/v1/chat/completions";

        public string ModelName = "Qwen/Qwen2.5-7B-Instruct";

        /// <summary>
        /// The 1 to 20 range is enforced only by the settings text box; ExposeData loads whatever
        /// number was stored.
        /// </summary>
        public int MaxRetries = 10;

        public int TimeoutSeconds = 120;

        /// <summary>
        /// Empty means no custom text. The prompt editor then shows DefaultPrompt and writes that
        /// text back into this field.
        /// </summary>
        public string CustomPrompt = "";

        public bool LockFate;

        public bool DebugMode = true;

        /// <summary>
        /// Template with {colonist}, {partner}, {personality}, {partner_personality}, {relation}
        /// and {extra_info} placeholders. It asks for five linked side quests plus an ending task,
        /// answered in a strict JSON schema that is spelled out in the text itself.
        /// </summary>
        public static readonly string DefaultPrompt = "你是一个创意叙事助手。请根据以下人格信息和关系，为游戏角色{colonist}生成支线任务。\n\n任务要求：\n1. 支线任务共5个，随好感度解锁，对世界影响小，需前后关联\n2. 任务类型：搜集资源、攻打指定地点、救助他人（分社交/智识/近战/医疗）、到达指定地点\n3. 每个任务需包含：任务描述、结果、秘密（揭露{colonist}人格中未记录的有关{colonist}的隐藏信息）\n4. 完成后生成结局任务：根据前期完成情况，{colonist}要么留在殖民地成长，要么离开\n5. 每个任务、结果、秘密至少200字\n6. 所有内容使用中文\n\n任务以{colonist}和{partner}的对话形式呈现。\n\n人格信息：\n【{colonist}的人格】：\n{personality}\n\n【{partner}的人格】：\n{partner_personality}\n\n二人关系：\n{relation}\n{partner}的秘密：\n{extra_info}\n\n【重要】请严格按照以下JSON格式输出，不要添加任何其他文字：\n{\n    \"side_quests\": [\n        {\n            \"task\": \"任务描述（以对话形式）\",\n            \"type\": \"任务类型\",\n            \"result\": \"任务结果描述\",\n            \"secret\": \"揭露的秘密\"\n        }\n    ],\n    \"ending_task\": {\n        \"task\": \"结局任务描述\",\n        \"type\": \"任务类型\",\n        \"ending_high_completion\": {\n            \"description\": \"高完成度结局描述（完成4个以上支线任务时触发）\",\n            \"stay_in_colony\": true或false\n        },\n        \"ending_low_completion\": {\n            \"description\": \"低完成度结局描述（完成不足4个支线任务时触发）\",\n            \"stay_in_colony\": true或false\n        }\n    }\n}";

        public SmartQuestGeneratorSettings()
        {
        }

        /// <summary>
        /// Runs for both saving and loading. Each key's default equals the field initializer, so a
        /// missing key gives the same value as a fresh install, and renaming a key drops the value
        /// saved under the old name.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref Provider, "provider", SQGAIProvider.SiliconFlow);
            Scribe_Values.Look(ref ApiKey, "apiKey", "");
            Scribe_Values.Look(ref BaseUrl, "baseUrl", "https://api.siliconflow.cn/v1/chat/completions");
            Scribe_Values.Look(ref ModelName, "modelName", "Qwen/Qwen2.5-7B-Instruct");
            Scribe_Values.Look(ref MaxRetries, "maxRetries", 10);
            Scribe_Values.Look(ref TimeoutSeconds, "timeoutSeconds", 120);
            Scribe_Values.Look(ref CustomPrompt, "customPrompt", "");
            Scribe_Values.Look(ref LockFate, "lockFate", false);
            Scribe_Values.Look(ref DebugMode, "debugMode", true);
        }

        /// <summary>
        /// True only when Provider is not None and both ApiKey and BaseUrl contain non-whitespace
        /// text. ModelName is not checked because GetModel supplies a fallback.
        /// </summary>
        public bool IsValid()
        {
            if (Provider != SQGAIProvider.None) {
                if (!string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(BaseUrl)) {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns ModelName unless it is blank. When blank, SiliconFlow gets the Qwen default,
        /// Local gets llama3, and Custom or None fall through to the default branch.
        /// </summary>
        public string GetModel()
        {
            if (string.IsNullOrWhiteSpace(ModelName)) {
                switch (Provider) {
                    case SQGAIProvider.SiliconFlow:
                        return "Qwen/Qwen2.5-7B-Instruct";
                    case SQGAIProvider.Local:
                        return "llama3";
                    default:
                        return "gpt-3.5-turbo";
                }
            }
            return ModelName;
        }

        /// <summary>
        /// SiliconFlow and Local overwrite both BaseUrl and ModelName. Custom and None change only
        /// Provider and keep the existing address and model, so switching from Local to Custom
        /// starts from the localhost address.
        /// </summary>
        public void ApplyPreset(SQGAIProvider provider)
        {
            switch (provider) {
                case SQGAIProvider.SiliconFlow:
                    Provider = SQGAIProvider.SiliconFlow;
                    BaseUrl = "https://api.siliconflow.cn/v1/chat/completions";
                    ModelName = "Qwen/Qwen2.5-7B-Instruct";
                    break;
                case SQGAIProvider.Local:
                    Provider = SQGAIProvider.Local;
                    BaseUrl = "http://localhost:11434/v1/chat/completions";
                    ModelName = "llama3";
                    break;
                case SQGAIProvider.Custom:
                    Provider = SQGAIProvider.Custom;
                    break;
                case SQGAIProvider.None:
                    Provider = SQGAIProvider.None;
                    break;
            }
        }

        /// <summary>
        /// Null when the mod instance cannot be found, so callers such as DoSettingsWindowContents
        /// must check the result.
        /// </summary>
        public static SmartQuestGeneratorSettings Get()
        {
            return LoadedModManager.GetMod<SmartQuestGeneratorMod>()?.GetSettings<SmartQuestGeneratorSettings>();
        }
    }
}
