/*
 * Adds two buttons to the persona editor window, one that generates a personal side-quest chain
 * and one that opens unlocked secrets. The Harmony postfix runs each time the window is drawn: it
 * reads the pawn being edited, checks for an unfinished quest or stored side-quest data, and draws
 * each button as enabled or greyed out. A click on the generate button starts a background task
 * that queries the AI client, retrying with a growing delay and falling back to default data. The
 * result goes into the game component's queue. Three static fields are shared between the drawing
 * code and that task.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using RimTalk.UI;
using RimTalk.Data;
using UnityEngine;
using Verse;

namespace SmartQuestGenerator
{
    [HarmonyPatch(typeof(PersonaEditorWindow), "DoWindowContents")]
    public static class PersonaEditorWindow_Patch
    {
        /// <summary>
        /// Set before the background task starts and cleared on both its success and error paths.
        /// While true, a second generation request is refused for any pawn.
        /// </summary>
        private static bool _isGeneratingSideQuest = false;
        /// <summary>
        /// Identifies which pawn's window shows the busy label; windows for other pawns show their
        /// normal state.
        /// </summary>
        private static Pawn? _generatingForPawn = null;
        /// <summary>
        /// Static attempt counter for the running generation. It is reset to zero at the start of
        /// each task.
        /// </summary>
        private static int _retryCount = 0;

        [HarmonyPostfix]
        public static void Postfix(PersonaEditorWindow __instance, Rect inRect)
        {
            // Any exception is logged rather than rethrown, so a failure here does not break
            // drawing of the rest of the window.
            try
            {
                // The edited pawn is held in a private field, so it is read by reflection on every
                // draw. If the field is missing or the value is not a Pawn, nothing is drawn.
                var pawnField = typeof(PersonaEditorWindow).GetField("_pawn", BindingFlags.Instance | BindingFlags.NonPublic);
                var pawn = pawnField?.GetValue(__instance) as Pawn;
                if (pawn == null) return;

                var settings = SmartQuestGeneratorSettings.Get();
                // If no settings object is available, the generate button is shown as if debug
                // mode were on.
                var debugMode = settings?.DebugMode ?? true;

                var buttonWidth = 65f;
                var buttonHeight = 22f;
                var buttonSpacing = 5f;
                
                // Both buttons sit at a fixed vertical offset inside the window, so only their X
                // position depends on the window width.
                var fixedY = 310f;
                
                var sideQuestSystem = SmartQuestGenerator.GetSideQuestSystem();
                var hasQuestChain = false;
                
                if (QuestManager.Instance != null)
                {
                    // Quests are linked to a colonist by short label text, not by pawn reference.
                    // Any quest for this label that is neither completed nor failed counts as an
                    // existing chain.
                    hasQuestChain = QuestManager.Instance.ActiveQuests.Any(q => 
                        q.ColonistName == pawn.LabelShort && !q.IsCompleted && !q.IsFailed);
                }
                
                var hasSideQuestData = sideQuestSystem?.HasAnySideQuestData(pawn) ?? false;
                hasQuestChain = hasQuestChain || hasSideQuestData;
                
                // With no side-quest system, the lifted comparison `null > 0` is false, so the
                // secrets button stays disabled.
                var hasCompletedSecrets = hasQuestChain && sideQuestSystem?.GetCompletedSecrets(pawn).Count > 0;
                
                float secretButtonX;
                if (debugMode)
                {
                    // Reserves room for two buttons plus spacing and a 10px right margin. For
                    // example, with xMax 600 the button starts at 600 - 130 - 5 - 10 = 455.
                    var generateButtonX = inRect.xMax - buttonWidth * 2 - buttonSpacing - 10f;
                    var generateButtonRect = new Rect(generateButtonX, fixedY, buttonWidth, buttonHeight);
                    
                    string buttonText;
                    bool buttonEnabled;
                    
                    // The busy state takes priority over the existing-chain state, so the window
                    // of the pawn being generated for shows the generating label.
                    if (_isGeneratingSideQuest && _generatingForPawn == pawn)
                    {
                        buttonText = "生成中...";
                        buttonEnabled = false;
                    }
                    else if (hasQuestChain)
                    {
                        buttonText = "已有任务链";
                        buttonEnabled = false;
                    }
                    else
                    {
                        buttonText = "生成支线任务";
                        buttonEnabled = true;
                    }
                    
                    if (buttonEnabled)
                    {
                        if (Widgets.ButtonText(generateButtonRect, buttonText))
                        {
                            OnGenerateSideQuestButtonClicked(pawn);
                        }
                        TooltipHandler.TipRegion(generateButtonRect, "为该殖民者生成个性支线任务");
                    }
                    else
                    {
                        // Grey tint for the disabled look. It is reset to white right after, or
                        // every later widget would also be drawn grey.
                        GUI.color = new Color(0.5f, 0.5f, 0.5f);
                        // The click result is ignored, so pressing a disabled button does nothing.
                        Widgets.ButtonText(generateButtonRect, buttonText, false);
                        GUI.color = Color.white;
                        TooltipHandler.TipRegion(generateButtonRect, hasQuestChain ? "该殖民者已有支线任务链" : "正在生成中...");
                    }
                    
                    // Places the secrets button directly right of the generate button: 455 + 65 +
                    // 5 = 520 in the example above.
                    secretButtonX = generateButtonX + buttonWidth + buttonSpacing;
                }
                else
                {
                    // Without the generate button, the secrets button takes the rightmost slot,
                    // 10px from the edge.
                    secretButtonX = inRect.xMax - buttonWidth - 10f;
                }

                var secretButtonRect = new Rect(secretButtonX, fixedY, buttonWidth, buttonHeight);
                
                if (hasCompletedSecrets)
                {
                    if (Widgets.ButtonText(secretButtonRect, "秘密"))
                    {
                        Find.WindowStack.Add(new Dialog_Secrets(pawn));
                    }
                    TooltipHandler.TipRegion(secretButtonRect, "查看已解锁的秘密");
                }
                else
                {
                    GUI.color = new Color(0.5f, 0.5f, 0.5f);
                    Widgets.ButtonText(secretButtonRect, "秘密", false);
                    GUI.color = Color.white;
                    TooltipHandler.TipRegion(secretButtonRect, "暂无可查看的秘密");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] Error in PersonaEditorWindow patch: {ex}");
            }
        }

        private static void OnGenerateSideQuestButtonClicked(Pawn pawn)
        {
            // Guards against a double start; the drawing code already hides the button for the
            // busy pawn, but not for other pawns.
            if (_isGeneratingSideQuest)
                return;

            var highestPawn = SideQuestSystem.GetHighestRelationPawn(pawn);
            if (highestPawn == null)
            {
                Messages.Message($"{pawn.LabelShort}没有足够亲密的关系人（需65点以上好感度）", MessageTypeDefOf.RejectInput);
                return;
            }

            var sideQuestSystem = SmartQuestGenerator.GetSideQuestSystem();
            // Checked again at click time because stored data may exist even when no active quest
            // does.
            if (sideQuestSystem?.HasAnySideQuestData(pawn) == true)
            {
                Messages.Message($"{pawn.LabelShort}已有支线任务链，无法重复生成", MessageTypeDefOf.RejectInput);
                return;
            }

            var personality = PersonaService.GetPersonality(pawn);
            if (string.IsNullOrEmpty(personality))
                personality = "无";

            // Flags are set on the main thread before the task is queued, so the next frame
            // already shows the busy label.
            _isGeneratingSideQuest = true;
            _generatingForPawn = pawn;

            Log.Message($"[SmartQuestGenerator] 开始为 {pawn.LabelShort} 生成支线任务，好感度最高的人: {highestPawn?.LabelShort ?? "未知"}");

            Task.Run(async () =>
            {
                try
                {
                    SideQuestData? sideQuestData = null;
                    _retryCount = 0;
                    // Copied once so a change to MaxRetries during the run does not alter this
                    // loop's bound.
                    int currentMaxRetries = SideQuestSystem.MaxRetries;

                    while (_retryCount < currentMaxRetries && sideQuestData == null)
                    {
                        var aiPrompt = SideQuestSystem.BuildSideQuestPrompt(pawn, highestPawn, personality);

                        Log.Message($"[SmartQuestGenerator] ===== LLM 请求数据 (Attempt {_retryCount + 1}/{currentMaxRetries}) =====");
                        Log.Message($"[SmartQuestGenerator] Prompt 内容:\n{aiPrompt}");
                        Log.Message($"[SmartQuestGenerator] ===== LLM 请求结束 =====");

                        string? aiResponse = null;

                        try
                        {
                            // A new client is created for each attempt. An exception is only
                            // logged, so that attempt counts as a failure and the loop continues.
                            var aiClient = new SmartQuestAIClient();
                            aiResponse = await aiClient.QueryAsync(aiPrompt, default);
                        }
                        catch (Exception aiEx)
                        {
                            Log.Warning($"[SmartQuestGenerator] AI query exception: {aiEx.GetType().Name} - {aiEx.Message}");
                        }

                        if (!string.IsNullOrWhiteSpace(aiResponse))
                        {
                            Log.Message($"[SmartQuestGenerator] AI response received, length: {aiResponse.Length}");
                            // The log preview is cut to at most 500 characters.
                            Log.Message($"[SmartQuestGenerator] AI response preview: {aiResponse.Substring(0, Math.Min(500, aiResponse.Length))}...");
                            sideQuestData = SideQuestSystem.ParseAIResponse(aiResponse, pawn, highestPawn, personality);

                            if (sideQuestData != null)
                            {
                                Log.Message($"[SmartQuestGenerator] 解析成功，任务数: {sideQuestData.SideQuests?.Count ?? 0}");
                                
                                // A response that parses but fails validation is discarded (set to
                                // null) so it counts as a failed attempt.
                                if (SideQuestSystem.ValidateQuestData(sideQuestData))
                                {
                                    Log.Message($"[SmartQuestGenerator] 数据验证通过！");
                                    break;
                                }
                                else
                                {
                                    Log.Warning($"[SmartQuestGenerator] 数据验证失败，重试 ({_retryCount + 1}/{currentMaxRetries})");
                                    sideQuestData = null;
                                }
                            }
                            else
                            {
                                Log.Warning($"[SmartQuestGenerator] AI响应解析失败，重试 ({_retryCount + 1}/{currentMaxRetries})");
                            }
                        }
                        else
                        {
                            Log.Warning($"[SmartQuestGenerator] AI返回空响应，重试 ({_retryCount + 1}/{currentMaxRetries})");
                        }

                        if (sideQuestData == null)
                        {
                            _retryCount++;
                            if (_retryCount < currentMaxRetries)
                            {
                                // The delay grows by 500 ms per failure and is capped at 5000 ms:
                                // 2000 ms after the first failure, then 2500 ms. It is skipped
                                // after the last attempt.
                                await Task.Delay(Math.Min(5000, 1500 + _retryCount * 500));
                            }
                        }

                        aiResponse = null;
                    }

                    // Default data is also used when the AI returned fewer than five quests.
                    if (sideQuestData == null || sideQuestData.SideQuests.Count < 5)
                    {
                        Log.Warning("[SmartQuestGenerator] AI生成失败，使用默认任务数据");
                        sideQuestData = SideQuestSystem.CreateFallbackSideQuestData(pawn, highestPawn, personality);
                    }

                    var targetPawn = pawn;
                    var comp = Current.Game?.GetComponent<SmartQuestGameComponent>();
                    if (comp != null && sideQuestData != null)
                    {
                        // The data is handed to the game component's queue rather than applied
                        // from this background task.
                        comp.EnqueueQuestData(targetPawn, sideQuestData);
                        Log.Message($"[SmartQuestGenerator] {targetPawn.LabelShort} 的支线任务已加入队列");
                    }
                    else
                    {
                        Log.Error("[SmartQuestGenerator] 无法获取 GameComponent 或数据为空");
                    }

                    _isGeneratingSideQuest = false;
                    _generatingForPawn = null;
                }
                catch (Exception ex)
                {
                    Log.Error($"[SmartQuestGenerator] 生成支线任务出错: {ex}");
                    // The flags are also cleared on error so the button becomes usable again.
                    _isGeneratingSideQuest = false;
                    _generatingForPawn = null;
                }
            });
        }
    }
}
