/*
 * Connects the side-quest data to RimTalk's prompt system: at startup it registers three per-pawn
 * prompt variables and one hook that appends to the pawn backstory context. Each callback reads
 * the side-quest system through SmartQuestGenerator.GetSideQuestSystem when RimTalk asks, so the
 * values follow the current game state. The secrets variable and the backstory hook both use
 * GetPawnSecrets and produce the same text. When the pawn, system or data is absent, callbacks
 * return an empty string, or a short status phrase in the case of quest status.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using RimTalk.API;

namespace SmartQuestGenerator
{
    /// <summary>
    /// RimTalk Prompt API 扩展集成
    /// </summary>
    [StaticConstructorOnStartup]
    public static class RimTalkIntegration
    {
        /// <summary>
        /// Set only after every registration succeeds, so a failed attempt leaves it false and a
        /// later InitializeIntegration call tries again.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// The StaticConstructorOnStartup attribute makes RimWorld run this constructor during game
        /// load, so registration needs no explicit call.
        /// </summary>
        static RimTalkIntegration()
        {
            InitializeIntegration();
        }

        public static void InitializeIntegration()
        {
            if (_initialized) return;

            try
            {
                // 注册变量：殖民者的支线任务秘密 (使用模组特定前缀)
                RimTalkPromptAPI.RegisterPawnVariable(
                    "smartquestgenerator",
                    "sqg_secrets",
                    (pawn) => GetPawnSecrets(pawn),
                    "殖民者的个人秘密和背景故事",
                    50
                );

                // 注册变量：当前支线任务状态
                RimTalkPromptAPI.RegisterPawnVariable(
                    "smartquestgenerator",
                    "sqg_quest_status",
                    (pawn) => GetPawnQuestStatus(pawn),
                    "当前支线任务状态和进度",
                    60
                );

                // 注册变量：高关系对象的秘密
                RimTalkPromptAPI.RegisterPawnVariable(
                    "smartquestgenerator",
                    "sqg_partner_secrets",
                    (pawn) => GetPartnerUnlockedSecrets(pawn),
                    "高关系对象的已解锁秘密",
                    55
                );

                // 注册上下文钩子：支线任务相关信息
                RimTalkPromptAPI.RegisterPawnHook(
                    "smartquestgenerator",
                    ContextCategories.Pawn.Backstory,
                    ContextHookRegistry.HookOperation.Append,
                    (pawn, original) => AppendSecretsToContext(pawn, original),
                    50
                );

                _initialized = true;
                Log.Message("[SmartQuestGenerator] RimTalk integration initialized successfully");
            }
            catch (System.Exception ex)
            {
                // Exceptions from the RimTalk API are logged and not rethrown, so startup
                // continues without the integration.
                Log.Error($"[SmartQuestGenerator] Failed to initialize RimTalk integration: {ex}");
            }
        }

        /// <summary>
        /// 获取殖民者的已解锁秘密
        /// </summary>
        private static string GetPawnSecrets(Pawn pawn)
        {
            if (pawn == null) return "";

            var system = SmartQuestGenerator.GetSideQuestSystem();
            if (system == null) return "";

            var secrets = system.GetCompletedSecrets(pawn);
            if (secrets.Count == 0) return "";

            // Secrets are separated by a --- line under a single header.
            return "【已解锁的秘密】\n" + string.Join("\n---\n", secrets);
        }

        /// <summary>
        /// 获取殖民者的任务状态
        /// </summary>
        private static string GetPawnQuestStatus(Pawn pawn)
        {
            if (pawn == null) return "无任务状态";

            var system = SmartQuestGenerator.GetSideQuestSystem();
            if (system == null) return "任务系统未初始化";

            var data = system.GetSideQuestData(pawn);
            if (data == null) return "无活跃支线任务";

            // Quests are matched to the pawn by comparing ColonistName with the pawn's short
            // label, and only quests that are neither completed nor failed count.
            var activeQuests = QuestManager.Instance?.ActiveQuests
                .Where(q => q.ColonistName == pawn.LabelShort && !q.IsCompleted && !q.IsFailed)
                .ToList() ?? new List<ActiveQuest>();

            if (activeQuests.Count == 0)
            {
                // With data but no running quest, progress is counted from the SideQuests list
                // itself; for example, 4 completed out of 5 gives 4/5. Only a full count says all
                // are done.
                var completedCount = data.SideQuests.Count(q => q.IsCompleted);
                var totalCount = data.SideQuests.Count;
                return $"支线任务进度: {completedCount}/{totalCount}" + (completedCount == totalCount ? " (所有任务已完成)" : "");
            }

            var result = "【当前任务】\n";
            foreach (var quest in activeQuests)
            {
                var typeInfo = quest.QuestType.ToChinese();
                if (quest.IsEndingTask)
                {
                    result += $"• 结局任务: {quest.QuestName}\n";
                }
                else
                {
                    // SideQuestIndex is zero-based, so index 0 is shown as #1; ending tasks get
                    // their own label and no type.
                    result += $"• #{quest.SideQuestIndex + 1}: {quest.QuestName} ({typeInfo})\n";
                }
            }

            // These totals come from the data's CompletedCount and TotalCount, not from counting
            // the SideQuests list.
            result += $"\n总体进度: {data.CompletedCount}/{data.TotalCount}";
            return result;
        }

        /// <summary>
        /// 获取高关系对象的已解锁秘密
        /// </summary>
        private static string GetPartnerUnlockedSecrets(Pawn pawn)
        {
            if (pawn == null) return "";

            var system = SmartQuestGenerator.GetSideQuestSystem();
            if (system == null) return "";

            // Only the single pawn returned by GetHighestRelationPawn is used, and at most its
            // first three unlocked secrets are included.
            var highestRelation = SideQuestSystem.GetHighestRelationPawn(pawn);
            if (highestRelation == null) return "";

            var secrets = system.GetCompletedSecrets(highestRelation);
            if (secrets.Count == 0) return "";

            return $"【{highestRelation.LabelShort}的秘密】\n" + string.Join("\n---\n", secrets.Take(3));
        }

        /// <summary>
        /// 附加秘密到上下文
        /// </summary>
        private static string AppendSecretsToContext(Pawn pawn, string original)
        {
            if (pawn == null) return original;

            var secrets = GetPawnSecrets(pawn);
            // Without unlocked secrets the original context passes through unchanged; otherwise
            // the secrets follow it after a blank line.
            if (string.IsNullOrEmpty(secrets)) return original;

            return original + "\n\n" + secrets;
        }
    }
}
