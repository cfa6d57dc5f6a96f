/*
 * Keeps one personal quest chain per colonist, keyed by the colonist's short label, and moves it
 * forward from a once-a-day tick and from quest completion and failure callbacks. A chain is five
 * side quests plus an ending. Each side quest becomes a live quest only when the previous one has
 * settled, the wait timer has run out and the colonist's opinion of the stored partner reaches a
 * per-step threshold. Chain content comes from an asynchronous language-model request that is
 * parsed, validated and retried with growing delays. When every attempt fails, fixed placeholder
 * data is used instead, and the result is queued on SmartQuestGameComponent before it is
 * registered. Ending outcomes add opinion memories, grant traits or move the colonist to another
 * faction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Verse;
using Verse.AI;
using RimWorld;
using RimWorld.Planet;
using RimTalk.Service;
using RimTalk.Data;
using System.Threading.Tasks;

namespace SmartQuestGenerator
{
    /// <summary>
    /// Saved with the game through ExposeData. The constructor hands the instance to
    /// SmartQuestGenerator, and the static helpers reach it again through GetSideQuestSystem, so
    /// they depend on an instance having been constructed.
    /// </summary>
    public class SideQuestSystem : IExposable
    {
        /// <summary>
        /// Game tick of the last daily check. Tick compares against it so checks run at most once
        /// per TicksPerDay, and the first one fires once the game clock passes one day.
        /// </summary>
        private int lastDailyCheckTick = 0;
        /// <summary>
        /// Auto-mode lock. While it is true, DailyCheckAutoMode advances the chain named in
        /// currentQuestChainColonist instead of starting another one. It is saved, so the lock
        /// survives a reload.
        /// </summary>
        private bool isGeneratingQuestChain = false;
        /// <summary>
        /// Short label of the colonist whose chain holds the auto-mode lock. It is compared against
        /// dictionary keys, which are also short labels.
        /// </summary>
        private string currentQuestChainColonist = null;
        /// <summary>
        /// The auto-mode request last started. While it runs, the daily check keeps the lock.
        /// </summary>
        private Task autoChainRequest;

        /// <summary>
        /// Registering in the constructor makes this the instance that GetSideQuestSystem returns
        /// from then on.
        /// </summary>
        public SideQuestSystem()
        {
            SmartQuestGenerator.SetSideQuestSystem(this);
        }

        /// <summary>
        /// Chain data per colonist, keyed by Pawn.LabelShort. Colonists sharing a short label share
        /// one entry, and registering a chain under a label replaces the previous one. The debug
        /// loop and HasSideQuests skip null values.
        /// </summary>
        private Dictionary<string, SideQuestData> colonistSideQuests = new Dictionary<string, SideQuestData>();

        public void ExposeData()
        {
            // Keys are saved as plain values and each SideQuestData deeply, so SideQuestData is
            // saved through its own ExposeData.
            Scribe_Collections.Look(ref colonistSideQuests, "colonistSideQuests", LookMode.Value, LookMode.Deep);
            Scribe_Values.Look(ref lastDailyCheckTick, "lastDailyCheckTick", 0);
            Scribe_Values.Look(ref isGeneratingQuestChain, "isGeneratingQuestChain", false);
            Scribe_Values.Look(ref currentQuestChainColonist, "currentQuestChainColonist", null);
        }

        /// <summary>
        /// Called per game tick; real work happens only when a full day has passed since the last
        /// check.
        /// </summary>
        public void Tick()
        {
            int currentTick = Find.TickManager.TicksGame;
            // Example: with lastDailyCheckTick 60000 and TicksPerDay 60000, the next check runs at
            // tick 120000 or later.
            if (currentTick - lastDailyCheckTick >= GenDate.TicksPerDay)
            {
                lastDailyCheckTick = currentTick;
                
                var settings = SmartQuestGeneratorSettings.Get();
                // A missing settings object falls through to the debug branch, the same as
                // DebugMode being on.
                if (settings != null && !settings.DebugMode)
                {
                    DailyCheckAutoMode();
                    return;
                }
                
                Log.Message($"[SmartQuestGenerator] 调试模式 - 执行 DailyCheck，字典大小={colonistSideQuests.Count}");
                DailyCheckDebugMode();
            }
        }
        
        /// <summary>
        /// Auto mode runs a single chain at a time: it advances the locked chain, releases the lock
        /// once that chain is complete, and starts a new chain whenever no lock is held.
        /// </summary>
        private void DailyCheckAutoMode()
        {
            Log.Message("[SmartQuestGenerator] 自动模式 - 执行每日检测");
            
            // In auto mode the daily check advances only the locked colonist's chain. Other chains
            // move forward only through the completion and failure callbacks.
            if (isGeneratingQuestChain && !string.IsNullOrEmpty(currentQuestChainColonist))
            {
                if (colonistSideQuests.TryGetValue(currentQuestChainColonist, out SideQuestData data))
                {
                    if (data.IsQuestChainComplete)
                    {
                        Log.Message($"[SmartQuestGenerator] 任务链已完成: {currentQuestChainColonist}");
                        isGeneratingQuestChain = false;
                        currentQuestChainColonist = null;
                    }
                    else
                    {
                        TryUnlockNextQuestAuto(data);
                    }
                }
                else if (autoChainRequest == null || autoChainRequest.IsCompleted)
                {
                    // No entry exists under the locked name and no request is running, so nothing
                    // will be registered under it. The lock is dropped so the check below may pick
                    // a colonist.
                    isGeneratingQuestChain = false;
                    currentQuestChainColonist = null;
                }
            }
            
            // Runs right after a completed chain releases the lock, so closing one chain and
            // choosing the next can happen in the same daily check.
            if (!isGeneratingQuestChain)
            {
                TryGenerateNewQuestChain();
            }
        }
        
        /// <summary>
        /// Every stored chain gets an unlock attempt each day. TryUnlockNextQuest skips the wait
        /// timer in debug mode but still checks opinion and the previous quest's state. The loop
        /// iterates a snapshot of the entries.
        /// </summary>
        private void DailyCheckDebugMode()
        {
            foreach (var kvp in colonistSideQuests.ToList())
            {
                SideQuestData data = kvp.Value;
                if (data == null) continue;
                Pawn colonist = data.Colonist;
                if (colonist == null) continue;
                TryUnlockNextQuest(colonist, data);
            }
        }
        
        /// <summary>
        /// Picks a random eligible colonist, takes the auto-mode lock and starts the asynchronous
        /// generation without awaiting it.
        /// </summary>
        private void TryGenerateNewQuestChain()
        {
            var eligibleColonists = GetEligibleColonists();
            
            if (eligibleColonists.Count == 0)
            {
                Log.Message($"[SmartQuestGenerator] 没有符合条件（好感度65+）的殖民者");
                return;
            }
            
            // Each eligible colonist is equally likely. The partner is the one chosen by
            // GetHighestRelationPawn for that colonist.
            var selected = eligibleColonists.RandomElement();
            Log.Message($"[SmartQuestGenerator] 为 {selected.Colonist.LabelShort} 自动生成任务链，好感对象: {selected.Partner.LabelShort}");
            
            // The lock is set before the request starts, so the next daily check does not start a
            // second chain while this one is pending.
            isGeneratingQuestChain = true;
            currentQuestChainColonist = selected.Colonist.LabelShort;
            
            // PersonaService may return null; a fixed placeholder string is sent in that case.
            var personality = RimTalk.Data.PersonaService.GetPersonality(selected.Colonist) ?? "无";
            autoChainRequest = GenerateSideQuestsForPawnAuto(selected.Colonist, selected.Partner, personality);
        }
        
        /// <summary>
        /// From every map's free colonists, collects those with no chain or a finished one, each
        /// paired with their highest-opinion related pawn at 65 or above. Colonists away in
        /// caravans are not considered here.
        /// </summary>
        private List<(Pawn Colonist, Pawn Partner)> GetEligibleColonists()
        {
            var result = new List<(Pawn, Pawn)>();
            
            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.FreeColonists)
                {
                    // The first two tests both mean that no entry exists. A colonist whose chain
                    // is still running fails all three tests and is skipped.
                    if (!HasAnySideQuestData(pawn) || !colonistSideQuests.TryGetValue(pawn.LabelShort, out var existingData) || existingData.IsQuestChainComplete)
                    {
                        var highestRelationPawn = GetHighestRelationPawn(pawn);
                        if (highestRelationPawn != null)
                        {
                            result.Add((pawn, highestRelationPawn));
                        }
                    }
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Auto-mode gate placed in front of TryUnlockNextQuest: it needs the wait timer expired,
        /// the partner present and enough opinion before delegating.
        /// </summary>
        private void TryUnlockNextQuestAuto(SideQuestData data)
        {
            Pawn colonist = data.Colonist;
            if (colonist == null) return;
            
            int currentTick = Find.TickManager.TicksGame;
            // A tick of zero means no wait is pending.
            if (data.NextQuestAvailableTick > 0 && currentTick < data.NextQuestAvailableTick)
            {
                int remaining = data.NextQuestAvailableTick - currentTick;
                Log.Message($"[SmartQuestGenerator] {colonist.LabelShort} 下一个任务还需等待 {remaining} ticks");
                return;
            }
            
            Pawn partner = FindPartnerPawn(colonist, data.PartnerName);
            if (partner == null) return;
            
            float opinion = colonist.relations.OpinionOf(partner);
            // The 65 gate applies when the next index is 0 or when every side quest is already
            // generated (index -1). Indexes 1 to 4 use GetRequiredOpinionForQuest. Example: next
            // index 2 with opinion 80 stops here, because 80 < 85.
            int requiredOpinion = 65;
            int nextQuestIndex = GetNextQuestIndex(data);
            if (nextQuestIndex > 0)
            {
                requiredOpinion = GetRequiredOpinionForQuest(nextQuestIndex);
            }
            
            if (opinion < requiredOpinion)
            {
                Log.Message($"[SmartQuestGenerator] {colonist.LabelShort} 好感度不足: {opinion} < {requiredOpinion}");
                return;
            }
            
            // TryUnlockNextQuest repeats the wait and opinion checks. It also requires the
            // previous quest to be completed or failed, and it handles the ending when no side
            // quest remains.
            TryUnlockNextQuest(colonist, data);
        }
        
        /// <summary>
        /// Returns the first side quest not yet turned into a live quest, in list order, or -1 when
        /// all are generated.
        /// </summary>
        private int GetNextQuestIndex(SideQuestData data)
        {
            for (int i = 0; i < data.SideQuests.Count; i++)
            {
                if (!data.SideQuests[i].IsGenerated)
                {
                    return i;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// Auto-mode generation. It retries the model request up to MaxRetries times, falls back to
        /// placeholder data, and enqueues the result on the game component. Any unexpected error
        /// releases the auto-mode lock.
        /// </summary>
        private async Task GenerateSideQuestsForPawnAuto(Pawn colonist, Pawn partner, string personality)
        {
            try
            {
                SideQuestData sideQuestData = null;
                int maxRetries = MaxRetries;
                int retryCount = 0;
                
                // Each attempt rebuilds the prompt and a fresh client. An attempt fails when the
                // response is blank, cannot be parsed or does not pass ValidateQuestData.
                while (retryCount < maxRetries && sideQuestData == null)
                {
                    string prompt = BuildSideQuestPrompt(colonist, partner, personality);
                    
                    string aiResponse = null;
                    try
                    {
                        var client = new SmartQuestAIClient();
                        aiResponse = await client.QueryAsync(prompt);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[SmartQuestGenerator] AI query exception: {ex.Message}");
                    }
                    
                    if (!string.IsNullOrWhiteSpace(aiResponse))
                    {
                        sideQuestData = ParseAIResponse(aiResponse, colonist, partner, personality);
                        if (sideQuestData != null && ValidateQuestData(sideQuestData))
                        {
                            break;
                        }
                        sideQuestData = null;
                    }
                    
                    retryCount++;
                    if (retryCount < maxRetries)
                    {
                        // The delay grows by 500 ms per failure, starting at 2000 ms after the
                        // first failure, and is capped at 5000 ms from the seventh failure on. No
                        // delay follows the last attempt.
                        await Task.Delay(Math.Min(5000, 1500 + (retryCount * 500)));
                    }
                    aiResponse = null;
                }
                
                // Reached when every attempt failed. It is also reached when MaxRetries is zero or
                // less, in which case no request is made at all.
                if (sideQuestData == null || sideQuestData.SideQuests.Count < 5)
                {
                    sideQuestData = CreateFallbackSideQuestData(colonist, partner, personality);
                }
                
                // Unlike QueueSideQuestData, this path does not register directly. Without the
                // component nothing is stored, and the lock is later cleared by a daily check that
                // finds no entry under the name.
                var gameComponent = Current.Game?.GetComponent<SmartQuestGameComponent>();
                if (gameComponent != null && sideQuestData != null)
                {
                    gameComponent.EnqueueQuestData(colonist, sideQuestData);
                    sideQuestData.NextQuestAvailableTick = 0;
                    Log.Message($"[SmartQuestGenerator] 自动生成任务链完成: {colonist.LabelShort}");
                    Messages.Message($"自动为{colonist.LabelShort}生成了支线任务链", MessageTypeDefOf.PositiveEvent);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] 自动生成任务链出错: {ex}");
                // Releasing the lock here lets the next daily check choose a new colonist.
                isGeneratingQuestChain = false;
                currentQuestChainColonist = null;
            }
        }

        /// <summary>
        /// Looks up a colonist by short label: first among free colonists on every map, then among
        /// caravan members that are colonists. The first match wins, so duplicate labels resolve to
        /// the earliest one found.
        /// </summary>
        private Pawn FindColonistByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            
            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.FreeColonists)
                {
                    if (pawn.LabelShort == name)
                        return pawn;
                }
            }
            
            foreach (var caravan in Find.WorldObjects.Caravans)
            {
                foreach (var pawn in caravan.PawnsListForReading)
                {
                    if (pawn.LabelShort == name && pawn.IsColonist)
                        return pawn;
                }
            }
            
            return null;
        }

        /// <summary>
        /// True while any part of the chain is unfinished: a side quest neither completed nor
        /// failed (including ones not yet generated), or an ending in the same state. It is false
        /// for unknown pawns and for null entries.
        /// </summary>
        public bool HasSideQuests(Pawn pawn)
        {
            if (pawn == null) return false;
            
            // 检查该殖民者是否有支线任务数据
            if (!colonistSideQuests.ContainsKey(pawn.LabelShort)) return false;
            
            SideQuestData data = colonistSideQuests[pawn.LabelShort];
            if (data == null) return false;
            
            foreach (var sideQuest in data.SideQuests)
            {
                if (!sideQuest.IsCompleted && !sideQuest.IsFailed)
                {
                    return true;
                }
            }
            
            if (data.EndingTask != null && !data.EndingTask.IsCompleted && !data.EndingTask.IsFailed)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// True for any stored entry, including finished chains; GetEligibleColonists adds its own
        /// completion check on top of it.
        /// </summary>
        public bool HasAnySideQuestData(Pawn pawn)
        {
            if (pawn == null) return false;
            return colonistSideQuests.ContainsKey(pawn.LabelShort);
        }

        /// <summary>
        /// Null when the pawn is null or has no entry.
        /// </summary>
        public SideQuestData GetSideQuestData(Pawn pawn)
        {
            if (pawn == null) return null;
            colonistSideQuests.TryGetValue(pawn.LabelShort, out SideQuestData data);
            return data;
        }

        /// <summary>
        /// 获取殖民者完成的支线任务的秘密
        /// </summary>
        public List<string> GetCompletedSecrets(Pawn pawn)
        {
            // Gathers secrets of completed side quests in list order, skipping failed ones and
            // empty texts. It appends the ending text only once the ending itself is completed; a
            // failed ending adds nothing.
            List<string> secrets = new List<string>();
            SideQuestData data = GetSideQuestData(pawn);
            if (data == null) return secrets;
            
            foreach (var sideQuest in data.SideQuests)
            {
                if (sideQuest.IsCompleted && !string.IsNullOrEmpty(sideQuest.Secret))
                {
                    secrets.Add(sideQuest.Secret);
                }
            }
            
            // The ending text follows the rule in GetEndingDescription: four or more completed
            // side quests choose the high outcome.
            if (data.EndingTask?.IsCompleted == true && !string.IsNullOrEmpty(GetEndingDescription(data)))
            {
                secrets.Add("结局: " + GetEndingDescription(data));
            }
            
            return secrets;
        }

        /// <summary>
        /// Returns an empty string when there is no ending or the chosen outcome has no
        /// description. Example: CompletedCount 3 picks LowCompletion even if the ending quest
        /// succeeded.
        /// </summary>
        private string GetEndingDescription(SideQuestData data)
        {
            if (data.EndingTask == null) return "";
            if (data.IsHighCompletion)
                return data.EndingTask.HighCompletion?.Description ?? "";
            else
                return data.EndingTask.LowCompletion?.Description ?? "";
        }

        /// <summary>
        /// Returns an empty string when nothing is unlocked, so callers can test its length.
        /// Otherwise it returns a header naming the colonist followed by the secrets, separated by
        /// blank lines.
        /// </summary>
        public string GetColonistSecretsForRimTalk(Pawn pawn)
        {
            List<string> secrets = GetCompletedSecrets(pawn);
            if (secrets.Count == 0) return "";
            
            return $"{pawn.LabelShort}的秘密:\n" + string.Join("\n\n", secrets);
        }

        /// <summary>
        /// Replaces any existing chain under the same label and immediately creates its first
        /// ungenerated quest. This bypasses the opinion and wait checks of TryUnlockNextQuest.
        /// </summary>
        public void RegisterSideQuests(Pawn colonist, SideQuestData data)
        {
            if (colonist == null || data == null) return;
            
            colonistSideQuests[colonist.LabelShort] = data;
            
            GenerateNextQuest(colonist);
        }

        /// <summary>
        /// Creates the first ungenerated side quest without checking opinion, wait time or the
        /// previous quest. When every side quest is generated, it creates the ending whether or not
        /// those quests are finished.
        /// </summary>
        public void GenerateNextQuest(Pawn colonist)
        {
            SideQuestData data = GetSideQuestData(colonist);
            if (data == null) return;
            
            int nextQuestIndex = -1;
            for (int i = 0; i < data.SideQuests.Count; i++)
            {
                if (!data.SideQuests[i].IsGenerated)
                {
                    nextQuestIndex = i;
                    break;
                }
            }
            
            if (nextQuestIndex >= 0)
            {
                GenerateSideQuestAt(colonist, data, nextQuestIndex);
                return;
            }
            
            if (!data.EndingTask.IsGenerated)
            {
                bool allGenerated = data.SideQuests.All(q => q.IsGenerated);
                if (allGenerated)
                {
                    GenerateEndingQuest(colonist, data);
                }
            }
        }

        /// <summary>
        /// Turns one stored side quest into a live quest through QuestManager. The title combines
        /// the colonist label with the localized type, and the description embeds the partner's
        /// name.
        /// </summary>
        private void GenerateSideQuestAt(Pawn colonist, SideQuestData data, int index)
        {
            SideQuestItem sideQuest = data.SideQuests[index];
            // Marked generated before the quest is created and reset if QuestManager is missing,
            // so a later unlock attempt can retry it.
            sideQuest.IsGenerated = true;
            
            string typeStr = sideQuest.Type.ToChinese();
            string title = $"{colonist.LabelShort} - {typeStr}";
            string partnerName = data.PartnerName ?? "某人";
            string description = $"最近，{colonist.LabelShort}在和{partnerName}的交谈中，提到了下面的事：\n\n{sideQuest.Task}";
            string result = sideQuest.Result;
            
            var questManager = Current.Game?.GetComponent<QuestManager>();
            if (questManager == null)
            {
                Log.Error("[SmartQuestGenerator] QuestManager not found");
                sideQuest.IsGenerated = false;
                return;
            }
            
            Log.Message($"[SmartQuestGenerator] 创建任务: {title}");
            // OnQuestCompleted and OnQuestFailed look the chain up by ActiveQuest.ColonistName and
            // SideQuestIndex, so the label and index passed here must be the dictionary key and
            // list index. The ending quest passes -1 and true in these positions instead.
            questManager.CreateQuest(sideQuest.Type, title, description, result, colonist.LabelShort, index, false, data.PartnerName);
            
            // 调试模式下不需要下一个任务可用时间，因为会立即检测好感度
            var settings = SmartQuestGeneratorSettings.Get();
            if (settings != null && !settings.DebugMode)
            {
                // Integer Rand.Range excludes its upper bound, so the wait is one or two days, for
                // example 60000 or 120000 ticks after now.
                int days = Rand.Range(1, 3);
                data.NextQuestAvailableTick = Find.TickManager.TicksGame + (days * GenDate.TicksPerDay);
                Log.Message($"[SmartQuestGenerator] 下一个任务将在 {days} 天后可用");
            }
        }

        /// <summary>
        /// The ending quest's result text is fixed when the quest is created, from CompletedCount
        /// at that moment: four or more gives the high outcome text.
        /// </summary>
        private void GenerateEndingQuest(Pawn colonist, SideQuestData data)
        {
            data.EndingTask.IsGenerated = true;
            
            string typeStr = data.EndingTask.Type.ToChinese();
            string title = $"{colonist.LabelShort} - {typeStr}";
            string description = data.EndingTask.Task;
            string result = GetEndingDescription(data);
            
            var questManager = Current.Game?.GetComponent<QuestManager>();
            if (questManager == null)
            {
                Log.Error("[SmartQuestGenerator] QuestManager not found for ending quest");
                // Reset so that a later TryUnlockEndingQuest or GenerateNextQuest call can create
                // the ending again.
                data.EndingTask.IsGenerated = false;
                return;
            }
            
            Log.Message($"[SmartQuestGenerator] 创建结局任务: {title}");
            questManager.CreateQuest(data.EndingTask.Type, title, description, result, colonist.LabelShort, -1, true, data.PartnerName);
        }

        /// <summary>
        /// Matches the finished quest to its chain by the colonist name stored on the quest. Quests
        /// whose name has no entry are ignored.
        /// </summary>
        public void OnQuestCompleted(ActiveQuest quest)
        {
            SideQuestData data = GetQuestDataForQuest(quest);
            if (data == null) return;
            
            // Completing the ending closes the chain and applies its outcome. In auto mode it also
            // releases the lock, whichever chain this ending belongs to, so the next daily check
            // may start another colonist's chain.
            if (quest.IsEndingTask)
            {
                data.EndingTask.IsCompleted = true;
                data.IsQuestChainComplete = true;
                
                HandleEndingTaskCompletion(quest, data, true);
                
                var settings = SmartQuestGeneratorSettings.Get();
                if (settings != null && !settings.DebugMode)
                {
                    isGeneratingQuestChain = false;
                    currentQuestChainColonist = null;
                    Log.Message($"[SmartQuestGenerator] 任务链完成，准备为其他殖民者生成新任务链");
                }
            }
            else
            {
                // Indexes outside the list, such as the -1 carried by ending quests, are ignored.
                int sideQuestIndex = quest.SideQuestIndex;
                if (sideQuestIndex >= 0 && sideQuestIndex < data.SideQuests.Count)
                {
                    data.SideQuests[sideQuestIndex].IsCompleted = true;
                    // CompletedCount decides the ending: with five side quests, four or more
                    // completions (at most one failure) choose the high outcome.
                    data.CompletedCount++;
                    
                    Pawn colonist = data.Colonist;
                    // Each completed side quest adds a memory worth 5 from colonist toward
                    // partner, which helps reach the rising thresholds of later steps.
                    AddSubQuestOpinionBonus(colonist, data);
                    
                    string secret = data.SideQuests[sideQuestIndex].Secret;
                    if (!string.IsNullOrEmpty(secret) && colonist != null)
                    {
                        // Passes the revealed secret to SecretEvents only when there is one and
                        // the colonist is resolved.
                        SecretEvents.RaiseSecretReady(colonist, secret);
                    }
                    
                    if (colonist != null)
                    {
                        // Tries to unlock the next step right away. Outside debug mode this
                        // usually stops at the timer that was set when this quest was created.
                        TryUnlockNextQuest(colonist, data);
                    }
                }
            }
        }

        /// <summary>
        /// A failed side quest counts as settled for unlocking the next step, but it neither raises
        /// CompletedCount nor adds opinion. A failed ending closes the chain and applies the low
        /// outcome.
        /// </summary>
        public void OnQuestFailed(ActiveQuest quest)
        {
            SideQuestData data = GetQuestDataForQuest(quest);
            if (data == null) return;
            
            if (quest.IsEndingTask)
            {
                data.EndingTask.IsFailed = true;
                data.IsQuestChainComplete = true;
                
                HandleEndingTaskCompletion(quest, data, false);
                
                var settings = SmartQuestGeneratorSettings.Get();
                if (settings != null && !settings.DebugMode)
                {
                    isGeneratingQuestChain = false;
                    currentQuestChainColonist = null;
                    Log.Message($"[SmartQuestGenerator] 任务链失败，准备为其他殖民者生成新任务链");
                }
            }
            else
            {
                int sideQuestIndex = quest.SideQuestIndex;
                if (sideQuestIndex >= 0 && sideQuestIndex < data.SideQuests.Count)
                {
                    data.SideQuests[sideQuestIndex].IsFailed = true;
                    Pawn colonist = data.Colonist;
                    if (colonist != null)
                    {
                        TryUnlockNextQuest(colonist, data);
                    }
                }
            }
        }
        
        /// <summary>
        /// Applies only the departure part of the low outcome: no opinion bonus and no traits, and
        /// the chain's completion flags are not changed here.
        /// </summary>
        public void HandleEndingTaskAbandoned(ActiveQuest quest, SideQuestData data)
        {
            var settings = SmartQuestGeneratorSettings.Get();
            bool lockFate = settings?.LockFate ?? false;
            
            EndingOutcome lowOutcome = data.EndingTask?.LowCompletion;
            if (lowOutcome == null) return;
            
            Pawn colonist = data.Colonist;
            if (colonist == null) return;
            
            // The colonist leaves only when the low outcome says not to stay and LockFate is off.
            // With LockFate on, a message says they stay instead.
            if (!lowOutcome.StayInColony && !lockFate)
            {
                ChangeColonistFaction(colonist, data);
            }
            else if (lockFate)
            {
                Messages.Message($"{colonist.LabelShort}的命运已被锁定，将继续留在殖民地", MessageTypeDefOf.PositiveEvent);
            }
        }
        
        /// <summary>
        /// Example: success with CompletedCount 4 uses HighCompletion; success with 3, or any
        /// failure, uses LowCompletion. A missing outcome or colonist ends the method with no
        /// effect.
        /// </summary>
        private void HandleEndingTaskCompletion(ActiveQuest quest, SideQuestData data, bool success)
        {
            var settings = SmartQuestGeneratorSettings.Get();
            bool lockFate = settings?.LockFate ?? false;
            
            EndingOutcome outcome;
            
            if (success)
            {
                outcome = data.IsHighCompletion ? data.EndingTask.HighCompletion : data.EndingTask.LowCompletion;
            }
            else
            {
                outcome = data.EndingTask.LowCompletion;
            }
            
            if (outcome == null) return;
            
            Pawn colonist = data.Colonist;
            if (colonist == null) return;
            
            if (success)
            {
                // A partner-to-colonist memory worth 30 is added on every successful ending, high
                // or low, before deciding whether the colonist leaves.
                AddOpinionBonus(colonist, data);
            }
            
            // 无论成功失败，只要 stayInColony=false 且命运未锁定就让离开
            if (!outcome.StayInColony && !lockFate)
            {
                ChangeColonistFaction(colonist, data);
            }
            else
            {
                // Traits are granted only for a successful ending with at least four completed
                // side quests. That includes a colonist who stays only because LockFate overrides
                // a departure.
                if (success && data.IsHighCompletion)
                {
                    AddEndingTraits(colonist, true);
                    if (lockFate)
                    {
                        Messages.Message($"{colonist.LabelShort}的命运已被锁定，将继续留在殖民地", MessageTypeDefOf.PositiveEvent);
                    }
                }
                else if (lockFate)
                {
                    Messages.Message($"{colonist.LabelShort}的命运已被锁定，将继续留在殖民地", MessageTypeDefOf.PositiveEvent);
                }
            }
        }
        
        /// <summary>
        /// Adds a memory from the partner toward the colonist, the reverse direction of
        /// AddSubQuestOpinionBonus. Exceptions from MemorySystem are logged and not rethrown.
        /// </summary>
        private void AddOpinionBonus(Pawn colonist, SideQuestData data)
        {
            if (colonist == null) return;
            
            Pawn partner = FindPartnerPawn(colonist, data.PartnerName);
            if (partner == null)
            {
                Log.Message($"[SmartQuestGenerator] 无法找到 {colonist.LabelShort} 的高好感对象 {data.PartnerName}");
                return;
            }
            
            try
            {
                MemorySystem.AddOpinionChangeMemory(partner, colonist, 30f);
                Log.Message($"[SmartQuestGenerator] {partner.LabelShort} 对 {colonist.LabelShort} 的好感度永久增加30");
                Messages.Message($"{colonist.LabelShort}与{partner.LabelShort}的关系更加紧密了", MessageTypeDefOf.PositiveEvent);
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] 增加好感度失败: {ex}");
            }
        }

        /// <summary>
        /// Adds a memory from colonist toward partner after each completed side quest. It is
        /// skipped without a log when the partner cannot be found by label.
        /// </summary>
        private void AddSubQuestOpinionBonus(Pawn colonist, SideQuestData data)
        {
            if (colonist == null) return;
            
            Pawn partner = FindPartnerPawn(colonist, data.PartnerName);
            if (partner == null) return;
            
            try
            {
                MemorySystem.AddOpinionChangeMemory(colonist, partner, 5f);
                Log.Message($"[SmartQuestGenerator] {colonist.LabelShort} 对 {partner.LabelShort} 的好感度增加5（子任务奖励）");
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] 子任务好感度奖励失败: {ex}");
            }
        }

        /// <summary>
        /// Picks one or two traits at random from a fixed list of trait def names. It skips names
        /// the pawn already has, names missing from the def database, and traits that conflict with
        /// the pawn's existing ones. Null or dead pawns and a false highCompletion get nothing.
        /// </summary>
        private void AddEndingTraits(Pawn pawn, bool highCompletion)
        {
            if (pawn == null || pawn.Dead) return;
            
            if (!highCompletion)
            {
                Log.Message($"[SmartQuestGenerator] {pawn.LabelShort} 完成度不足，不添加特性");
                return;
            }
            
            try
            {
                string[] positiveTraits = new string[]
                {
                    "QuickLearner",
                    "Industrious",
                    "HardWorker",
                    "FastWalker",
                    "Runner",
                    "Optimist",
                    "PsychologicallyHardy",
                    "NervesOfSteel",
                    "Immunity",
                    "Psychopath",
                    "GreatMemory",
                    "Kind",
                    "QuickSleeper",
                    "NightOwl",
                    "Sanguine",
                    "Brawler",
                    "Tough",
                    "Nimble",
                    "PsychicallySensitive",
                    "Studious"
                };
                
                // Compared by def name. A name not present in the DefDatabase is dropped in the
                // next loop, because GetNamedSilentFail returns null rather than throwing.
                HashSet<string> existingTraits = pawn.story.traits.allTraits.Select(t => t.def.defName).ToHashSet();
                List<string> availableTraits = positiveTraits.Where(t => !existingTraits.Contains(t)).ToList();
                
                if (availableTraits.Count == 0)
                {
                    Log.Message($"[SmartQuestGenerator] {pawn.LabelShort} 已有所有可用特性");
                    return;
                }
                
                List<string> candidateTraits = new List<string>();
                foreach (string traitDefName in availableTraits)
                {
                    TraitDef candidateDef = DefDatabase<TraitDef>.GetNamedSilentFail(traitDefName);
                    if (candidateDef == null) continue;
                    
                    // A conflict is judged from the candidate's own conflictingTraits list against
                    // the defs of the pawn's current traits.
                    bool hasConflict = pawn.story.traits.allTraits.Any(def => 
                        candidateDef.conflictingTraits != null && 
                        candidateDef.conflictingTraits.Contains(def.def));
                    
                    if (!hasConflict)
                    {
                        candidateTraits.Add(traitDefName);
                    }
                }
                
                if (candidateTraits.Count == 0)
                {
                    Log.Message($"[SmartQuestGenerator] {pawn.LabelShort} 的现有特性与所有候选特性冲突");
                    return;
                }
                
                // Even odds of one or two traits, reduced to the number of candidates. For
                // example, two requested with one candidate gives one.
                int traitCount = Rand.Chance(0.5f) ? 1 : 2;
                traitCount = Math.Min(traitCount, candidateTraits.Count);
                
                List<string> addedTraitNames = new List<string>();
                for (int i = 0; i < traitCount; i++)
                {
                    // Draws without replacement: the chosen name is removed, so a second draw
                    // cannot repeat it. Traits are added at degree 0.
                    int index = Rand.Range(0, candidateTraits.Count);
                    string traitDefName = candidateTraits[index];
                    candidateTraits.RemoveAt(index);
                    
                    TraitDef traitDef = DefDatabase<TraitDef>.GetNamedSilentFail(traitDefName);
                    if (traitDef != null)
                    {
                        pawn.story.traits.GainTrait(new Trait(traitDef, 0, false));
                        addedTraitNames.Add(traitDef.LabelCap);
                        Log.Message($"[SmartQuestGenerator] 为 {pawn.LabelShort} 添加特性: {traitDef.LabelCap}");
                    }
                }
                
                if (addedTraitNames.Count > 0)
                {
                    // Cleared after the traits are added so that stat values are recomputed with
                    // them.
                    ClearPawnStatCaches(pawn);
                    
                    string traitNames = string.Join("、", addedTraitNames);
                    Messages.Message($"{pawn.LabelShort} 在完成任务后获得了新特性：{traitNames}", MessageTypeDefOf.PositiveEvent);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] Error adding ending traits: {ex}");
            }
        }
        
        /// <summary>
        /// Clears the cached value of every stat def for this pawn.
        /// </summary>
        private void ClearPawnStatCaches(Pawn pawn)
        {
            if (pawn == null) return;
            
            foreach (StatDef stat in DefDatabase<StatDef>.AllDefsListForReading)
            {
                stat.Worker.ClearCacheForThing(pawn);
            }
            
            Log.Message($"[SmartQuestGenerator] 已清除 {pawn.LabelShort} 的所有统计缓存");
        }

        /// <summary>
        /// Records a leaving memory on the partner, then moves the colonist to a random faction
        /// that is not the player's, not defeated, not hidden and not hostile to the player. If no
        /// such faction exists, the colonist stays and no message is shown. Errors are logged.
        /// </summary>
        private void ChangeColonistFaction(Pawn colonist, SideQuestData data)
        {
            try
            {
                Pawn partner = FindPartnerPawn(colonist, data.PartnerName);
                if (partner != null)
                {
                    MemorySystem.AddColonistLeavingMemory(partner, colonist);
                }
                
                List<Faction> availableFactions = Find.FactionManager.AllFactions.Where(f => 
                    !f.IsPlayer && !f.defeated && !f.Hidden && 
                    !f.HostileTo(Faction.OfPlayer)
                ).ToList();
                
                if (availableFactions.Count > 0)
                {
                    Faction newFaction = availableFactions.RandomElement();
                    colonist.SetFaction(newFaction);
                    Messages.Message($"{colonist.LabelShort}已离开殖民地，加入了{newFaction.Name}", MessageTypeDefOf.NegativeEvent);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] Error changing colonist faction: {ex}");
            }
        }
        
        /// <summary>
        /// Same search as FindColonistByName: free colonists on maps first, then caravan colonists,
        /// with the first label match winning. A null or empty name gives null, which makes each
        /// caller that needs the partner return early.
        /// </summary>
        private Pawn FindPartnerPawn(Pawn colonist, string partnerName)
        {
            if (string.IsNullOrEmpty(partnerName)) return null;
            
            List<Map> maps = Find.Maps;
            foreach (var map in maps)
            {
                foreach (var pawn in map.mapPawns.FreeColonists)
                {
                    if (pawn.LabelShort == partnerName)
                        return pawn;
                }
            }
            
            foreach (var caravan in Find.WorldObjects.Caravans)
            {
                foreach (var pawn in caravan.PawnsListForReading)
                {
                    if (pawn.LabelShort == partnerName && pawn.IsColonist)
                        return pawn;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Unlock order for the next step: the ending when no side quest remains; the first quest
        /// immediately; otherwise the wait timer (skipped in debug mode), the partner lookup, the
        /// opinion threshold and finally the previous quest's state. A failed check returns without
        /// changing state, so the next call simply retries.
        /// </summary>
        private void TryUnlockNextQuest(Pawn colonist, SideQuestData data)
        {
            // 找到下一个未生成的任务
            int nextQuestIndex = -1;
            for (int i = 0; i < data.SideQuests.Count; i++)
            {
                if (!data.SideQuests[i].IsGenerated)
                {
                    nextQuestIndex = i;
                    break;
                }
            }
            
            // 没有下一个子任务了，检查是否可以生成结局任务
            if (nextQuestIndex < 0)
            {
                // Does nothing unless every side quest has been completed or failed.
                TryUnlockEndingQuest(colonist, data);
                return;
            }
            
            // 第一个任务不需要好感度限制
            if (nextQuestIndex == 0)
            {
                // The first quest passes no gate here, not even opinion.
                GenerateSideQuestAt(colonist, data, nextQuestIndex);
                return;
            }
            
            // 后续任务需要检查时间和好感度
            var settings = SmartQuestGeneratorSettings.Get();
            if (settings != null && !settings.DebugMode)
            {
                int currentTick = Find.TickManager.TicksGame;
                if (data.NextQuestAvailableTick > 0 && currentTick < data.NextQuestAvailableTick)
                {
                    int remaining = data.NextQuestAvailableTick - currentTick;
                    Log.Message($"[SmartQuestGenerator] {colonist.LabelShort} 下一个任务还需等待 {remaining} ticks");
                    return;
                }
            }
            
            // A partner who is neither on a map nor in a caravan blocks progress until they are
            // found again.
            Pawn partner = FindPartnerPawn(colonist, data.PartnerName);
            if (partner == null) return;
            
            float opinion = colonist.relations.OpinionOf(partner);
            // Example: index 3 needs 90, so opinion 89 returns here and the check repeats on the
            // next call.
            int requiredOpinion = GetRequiredOpinionForQuest(nextQuestIndex);
            
            if (opinion < requiredOpinion)
            {
                return;
            }
            
            // 检查前一个任务是否已完成
            SideQuestItem prevQuest = data.SideQuests[nextQuestIndex - 1];
            // Quests unlock in order, so a generated quest that is still active blocks the next
            // one.
            if (!prevQuest.IsCompleted && !prevQuest.IsFailed)
            {
                return;
            }
            
            GenerateSideQuestAt(colonist, data, nextQuestIndex);
        }

        /// <summary>
        /// Creates the ending once every side quest is completed or failed. A null ending, one
        /// already generated, or one already failed is left alone.
        /// </summary>
        private void TryUnlockEndingQuest(Pawn colonist, SideQuestData data)
        {
            // 检查结局任务是否已生成或已失败
            if (data.EndingTask == null || data.EndingTask.IsGenerated || data.EndingTask.IsFailed)
            {
                return;
            }
            
            // 检查所有子任务是否都已完成或失败
            bool allQuestsDone = true;
            foreach (var quest in data.SideQuests)
            {
                if (!quest.IsCompleted && !quest.IsFailed)
                {
                    allQuestsDone = false;
                    break;
                }
            }
            
            if (!allQuestsDone)
            {
                return;
            }
            
            GenerateEndingQuest(colonist, data);
        }

        /// <summary>
        /// Opinion needed to unlock each side quest index: the first is free here, then 75, 85, 90
        /// and 100, and any other index needs 100. TryUnlockNextQuestAuto uses 65 for the first
        /// step instead.
        /// </summary>
        private int GetRequiredOpinionForQuest(int questIndex)
        {
            switch (questIndex)
            {
                case 0: return 0;
                case 1: return 75;
                case 2: return 85;
                case 3: return 90;
                case 4: return 100;
                default: return 100;
            }
        }

        /// <summary>
        /// Looks up purely by the colonist label stored on the quest. Returns null when that name
        /// is empty or unknown.
        /// </summary>
        private SideQuestData GetQuestDataForQuest(ActiveQuest quest)
        {
            if (quest == null || string.IsNullOrEmpty(quest.ColonistName)) return null;
            
            // 直接通过殖民者名字查找
            colonistSideQuests.TryGetValue(quest.ColonistName, out SideQuestData data);
            return data;
        }

        // ==================== 静态方法 ====================
        
        /// <summary>
        /// 静态方法：获取当前游戏的 SideQuestSystem 实例
        /// </summary>
        public static SideQuestSystem GetSideQuestSystem()
        {
            // Returns the instance that the constructor registered with SmartQuestGenerator.
            return SmartQuestGenerator.GetSideQuestSystem();
        }
        
        /// <summary>
        /// 获取殖民者好感度不低于65的关系对象中好感度最高的
        /// </summary>
        public static Pawn GetHighestRelationPawn(Pawn pawn)
        {
            // Scans only pawns with a relation to this pawn, skipping non-humanlike, dead and
            // self. A candidate needs an opinion of at least 65 that is strictly above the best so
            // far, so ties keep the first one found. Returns null when no candidate qualifies.
            if (pawn?.relations == null) return null;
            
            int maxOpinion = 0;
            Pawn highestRelationPawn = null;
            
            foreach (var relatedPawn in pawn.relations.RelatedPawns)
            {
                if (relatedPawn == null || !relatedPawn.RaceProps.Humanlike || relatedPawn.Dead || relatedPawn == pawn)
                    continue;
                
                int opinion = pawn.relations.OpinionOf(relatedPawn);
                if (opinion >= 65 && opinion > maxOpinion)
                {
                    maxOpinion = opinion;
                    highestRelationPawn = relatedPawn;
                }
            }
            
            return highestRelationPawn;
        }

        /// <summary>
        /// 静态方法：创建回退标配数据（当AI服务挂了时使用）
        /// </summary>
        public static SideQuestData CreateFallbackSideQuestData(Pawn colonist, Pawn partner, string personality)
        {
            // Placeholder chain used when generation fails: five side quests with fixed types and
            // numbered texts, and an ending whose high outcome keeps the colonist and whose low
            // outcome sends them away. It is not passed through ValidateQuestData.
            SideQuestData data = new SideQuestData
            {
                ColonistName = colonist.LabelShort,
                PartnerName = partner?.LabelShort ?? "某人",
                Personality = personality
            };
            
            // Fixed type per position; loop index i takes types[i], so the array must hold at
            // least five entries.
            SideQuestType[] types = new SideQuestType[] 
            { 
                SideQuestType.GatherResource,
                SideQuestType.AttackLocation,
                SideQuestType.RescueSocial,
                SideQuestType.ReachLocation,
                SideQuestType.RescueMedical
            };
            
            for (int i = 0; i < 5; i++)
            {
                data.SideQuests.Add(new SideQuestItem
                {
                    Task = $"{colonist.LabelShort}的支线任务{i + 1}",
                    Type = types[i],
                    Result = $"{colonist.LabelShort}完成了支线任务{i + 1}",
                    Secret = $"{colonist.LabelShort}的秘密{i + 1}",
                    Order = i
                });
            }
            
            // The ending uses ReachLocation, and leaving depends only on which outcome
            // HandleEndingTaskCompletion picks.
            data.EndingTask = new EndingTask
            {
                Task = $"{colonist.LabelShort}的结局任务",
                Type = SideQuestType.ReachLocation,
                HighCompletion = new EndingOutcome
                {
                    Description = $"{colonist.LabelShort}在殖民地获得了成长，选择留下。",
                    StayInColony = true
                },
                LowCompletion = new EndingOutcome
                {
                    Description = $"{colonist.LabelShort}决定离开殖民地，寻找新的道路。",
                    StayInColony = false
                }
            };
            
            return data;
        }

        /// <summary>
        /// 静态方法：构建发送给LLM的支线任务生成请求
        /// </summary>
        public static string BuildSideQuestPrompt(Pawn colonist, Pawn partner, string personality)
        {
            // Builds the prompt from both personalities, the relation text, and the partner's
            // unlocked secrets and ending record. A custom prompt from settings replaces the
            // built-in text entirely after placeholder substitution.
            string relationInfo = GetRelationInfo(colonist, partner);
            string extraInfo = BuildExtraInfoSection(colonist, partner);
            
            string partnerPersonality = "";
            if (partner != null)
            {
                try
                {
                    // A failure to read the partner's personality is logged and leaves it empty,
                    // which omits the partner block from the built-in prompt.
                    partnerPersonality = RimTalk.Data.PersonaService.GetPersonality(partner) ?? "";
                }
                catch (Exception ex)
                {
                    Log.Warning($"[SmartQuestGenerator] 获取 partner 人格数据失败: {ex.Message}");
                }
            }
            
            var settings = SmartQuestGeneratorSettings.Get();
            if (!string.IsNullOrWhiteSpace(settings?.CustomPrompt))
            {
                Log.Message($"[SmartQuestGenerator] 使用自定义提示词，长度={settings.CustomPrompt.Length}");
                string prompt = settings.CustomPrompt;
                // Substitutes six placeholders: {colonist}, {partner}, {personality},
                // {partner_personality}, {relation} and {extra_info}. Placeholders missing from
                // the custom text are simply not used.
                prompt = prompt.Replace("{colonist}", colonist.LabelShort);
                prompt = prompt.Replace("{partner}", partner?.LabelShort ?? "某人");
                prompt = prompt.Replace("{personality}", personality);
                prompt = prompt.Replace("{partner_personality}", partnerPersonality);
                prompt = prompt.Replace("{relation}", relationInfo);
                prompt = prompt.Replace("{extra_info}", extraInfo);
                return prompt;
            }
            
            // With a partner personality present, both personalities are labelled and combined;
            // otherwise the colonist's personality is passed alone.
            string actualPersonality = personality;
            if (!string.IsNullOrEmpty(partnerPersonality))
            {
                actualPersonality = $"【{colonist.LabelShort}的人格】：\n{personality}\n\n【{partner.LabelShort}的人格】：\n{partnerPersonality}";
            }
            
            // The JSON keys shown here (side_quests, task, type, result, secret, ending_task,
            // ending_high_completion, ending_low_completion, description, stay_in_colony) are
            // exactly the ones ParseAIResponse reads, so renaming one side requires renaming the
            // other. The listed type labels are what ParseFromChinese receives.
            return "你是一个创意叙事助手。请根据以下人格信息和关系，为游戏角色" + colonist.LabelShort + "生成支线任务。\n\n" +
                "任务要求：\n" +
                "1. 支线任务共5个，随好感度解锁，对世界影响小，需前后关联\n" +
                "2. 任务类型：搜集资源、攻打指定地点、救助他人（分社交/智识/近战/医疗）、到达指定地点\n" +
                "3. 每个任务需包含：任务描述、结果、秘密（揭露" + colonist.LabelShort + "人格中未记录的有关" + colonist.LabelShort + "的隐藏信息）\n" +
                "4. 完成后生成结局任务：根据前期完成情况，" + colonist.LabelShort + "要么留在殖民地成长，要么离开\n" +
                "5. 每个任务、结果、秘密至少200字\n" +
                "6. 所有内容使用中文\n\n" +
                "任务以" + colonist.LabelShort + "和" + partner.LabelShort + "的对话形式呈现。\n\n" +
                "人格信息：\n" + actualPersonality + "\n\n" +
                "二人关系：\n" + relationInfo + "\n" +
                partner.LabelShort + "的秘密：\n" + extraInfo + "\n\n" +
                "【重要】请严格按照以下JSON格式输出，不要添加任何其他文字：\n" +
                "{\n    \"side_quests\": [\n        {\n            \"task\": \"任务描述（以对话形式）\",\n            \"type\": \"任务类型\",\n            \"result\": \"任务结果描述\",\n            \"secret\": \"揭露的秘密\"\n        }\n    ],\n    \"ending_task\": {\n        \"task\": \"结局任务描述\",\n        \"type\": \"任务类型\",\n        \"ending_high_completion\": {\n            \"description\": \"高完成度结局描述（完成4个以上支线任务时触发）\",\n            \"stay_in_colony\": true或false\n        },\n        \"ending_low_completion\": {\n            \"description\": \"低完成度结局描述（完成不足4个支线任务时触发）\",\n            \"stay_in_colony\": true或false\n        }\n    }\n}\n\n" +
                "注意：\n" +
                "- 只输出JSON，不要输出任何其他文字\n" +
                "- 确保JSON格式正确，可以被解析\n" +
                "- type只能是：搜集资源、攻打指定地点、救助他人（社交）、救助他人（智识）、救助他人（近战）、救助他人（医疗）、到达指定地点\n" +
                "- stay_in_colony必须是布尔值：true表示留在殖民地，false表示离开\n" +
                "- ending_high_completion和ending_low_completion中的description都要填写\n" +
                "- side_quests数组必须包含5个任务";
        }

        /// <summary>
        /// 获取殖民者和Partner的关系信息
        /// </summary>
        private static string GetRelationInfo(Pawn colonist, Pawn partner)
        {
            // Prefers RimWorld's most important relation label. Without one, it buckets opinion at
            // 100 or more, 75 or more, 50 or more, or lower. Example: opinion 80 with no relation
            // gives the second bucket with the number appended.
            if (colonist == null || partner == null) return "";
            
            // 使用RimWorld的关系系统
            PawnRelationDef relationDef = colonist.GetMostImportantRelation(partner);
            if (relationDef != null)
            {
                string relationLabel = relationDef.GetGenderSpecificLabelCap(partner);
                return $"\n\n【{colonist.LabelShort}和{partner.LabelShort}的关系】：{partner.LabelShort}是{colonist.LabelShort}的{relationLabel}";
            }
            
            // 如果没有直接关系，通过好感度判断
            int opinion = colonist.relations.OpinionOf(partner);
            string relationDesc = opinion >= 100 ? "挚友" : 
                                   opinion >= 75 ? "好友" : 
                                   opinion >= 50 ? "熟人" : "认识的人";
            return $"\n\n【{colonist.LabelShort}和{partner.LabelShort}的关系】：{relationDesc}（好感度：{opinion}）";
        }
        
        /// <summary>
        /// 获取Partner已解锁的秘密
        /// </summary>
        private static string GetPartnerUnlockedSecrets(Pawn colonist, Pawn partner)
        {
            // Each early exit logs its reason, so missing partner data shows up in the log while
            // tuning prompts.
            if (colonist == null || partner == null)
            {
                Log.Message($"[SmartQuestGenerator] GetPartnerUnlockedSecrets: colonist or partner is null");
                return "";
            }
            
            var system = GetSideQuestSystem();
            if (system == null)
            {
                Log.Message($"[SmartQuestGenerator] GetPartnerUnlockedSecrets: system is null");
                return "";
            }
            
            // 使用现有的 GetCompletedSecrets 方法获取已完成任务的秘密
            SideQuestData partnerData = system.GetSideQuestData(partner);
            if (partnerData == null)
            {
                Log.Message($"[SmartQuestGenerator] GetPartnerUnlockedSecrets: partner {partner.LabelShort} has no quest data");
                return "";
            }
            
            Log.Message($"[SmartQuestGenerator] GetPartnerUnlockedSecrets: partner {partner.LabelShort} has quest data, sideQuests={partnerData.SideQuests?.Count ?? 0}");
            
            // Secrets arrive in quest order with the ending text last, so the Take(3) below keeps
            // the earliest three, joined with a dashed separator.
            List<string> secrets = system.GetCompletedSecrets(partner);
            Log.Message($"[SmartQuestGenerator] GetPartnerUnlockedSecrets: found {secrets.Count} completed secrets for partner {partner.LabelShort}");
            if (secrets.Count == 0) return "";
            
            // 只取前3个秘密
            List<string> recentSecrets = secrets.Take(3).ToList();
            return string.Join("\n---\n", recentSecrets);
        }
        
        /// <summary>
        /// 构建额外信息节（Partner的秘密和结局任务记录）
        /// </summary>
        private static string BuildExtraInfoSection(Pawn colonist, Pawn partner)
        {
            // Combines the partner's unlocked secrets and ending record, each under its own
            // heading. Returns empty when neither exists or the system instance is missing.
            if (colonist == null || partner == null) return "";
            
            var system = GetSideQuestSystem();
            if (system == null) return "";
            
            StringBuilder sb = new StringBuilder();
            
            // 添加 Partner 的支线任务完成情况作为额外信息
            SideQuestData partnerData = system.GetSideQuestData(partner);
            Log.Message($"[SmartQuestGenerator] BuildExtraInfoSection: partner={partner.LabelShort}, hasData={partnerData != null}");
            
            string partnerInfo = GetPartnerUnlockedSecrets(colonist, partner);
            if (!string.IsNullOrEmpty(partnerInfo))
            {
                sb.Append("\n\n【" + partner.LabelShort + "已解锁的秘密】：\n" + partnerInfo);
                Log.Message($"[SmartQuestGenerator] Partner secrets found, length={partnerInfo.Length}");
            }
            else
            {
                Log.Message($"[SmartQuestGenerator] No partner secrets found");
            }
            
            // 添加 Partner 的结局任务信息
            string partnerEndingInfo = GetPartnerEndingTaskInfo(partner);
            if (!string.IsNullOrEmpty(partnerEndingInfo))
            {
                sb.Append("\n\n【" + partner.LabelShort + "的结局任务记录】：\n" + partnerEndingInfo);
                Log.Message($"[SmartQuestGenerator] Partner ending info found, length={partnerEndingInfo.Length}");
            }
            else
            {
                Log.Message($"[SmartQuestGenerator] No partner ending info found");
            }
            
            var result = sb.ToString();
            Log.Message($"[SmartQuestGenerator] BuildExtraInfoSection result length={result.Length}");
            return result;
        }
        
        /// <summary>
        /// 获取Partner的结局任务信息
        /// </summary>
        private static string GetPartnerEndingTaskInfo(Pawn partner)
        {
            // Reports only a completed or failed ending. A completed one shows the high text when
            // the partner completed four or more side quests, and the low text otherwise; a failed
            // one shows the low text.
            if (partner == null) return "";
            
            var system = GetSideQuestSystem();
            if (system == null) return "";
            
            SideQuestData partnerData = system.GetSideQuestData(partner);
            if (partnerData == null) return "";
            
            if (partnerData.EndingTask == null || (!partnerData.EndingTask.IsCompleted && !partnerData.EndingTask.IsFailed))
                return "";
            
            EndingTask endingTask = partnerData.EndingTask;
            StringBuilder sb = new StringBuilder();
            
            if (!string.IsNullOrEmpty(endingTask.Task))
            {
                sb.Append("任务内容：" + endingTask.Task + "\n");
            }
            
            if (partnerData.EndingTask.IsCompleted)
            {
                if (partnerData.IsHighCompletion && endingTask.HighCompletion != null)
                {
                    if (!string.IsNullOrEmpty(endingTask.HighCompletion.Description))
                    {
                        sb.Append("高完成度结局：" + endingTask.HighCompletion.Description);
                    }
                }
                else if (endingTask.LowCompletion != null)
                {
                    if (!string.IsNullOrEmpty(endingTask.LowCompletion.Description))
                    {
                        sb.Append("低完成度结局：" + endingTask.LowCompletion.Description);
                    }
                }
            }
            else if (partnerData.EndingTask.IsFailed)
            {
                if (endingTask.LowCompletion != null && !string.IsNullOrEmpty(endingTask.LowCompletion.Description))
                {
                    sb.Append("结局（失败）：" + endingTask.LowCompletion.Description);
                }
            }
            
            return sb.ToString();
        }

        // ==================== 最大重试次数 ====================
        
        private static int _retryCount = 0;
        /// <summary>
        /// Used when settings are unavailable.
        /// </summary>
        private const int DefaultMaxRetries = 10;
        
        /// <summary>
        /// Read on each access, so a settings change applies to the next generation run.
        /// </summary>
        public static int MaxRetries => SmartQuestGeneratorSettings.Get()?.MaxRetries ?? DefaultMaxRetries;

        /// <summary>
        /// 静态方法：为殖民者生成支线任务
        /// </summary>
        public static async Task GenerateSideQuestsForPawn(Pawn colonist, Pawn partner, string personality)
        {
            try
            {
                // _retryCount is a static field, so its value belongs to the class rather than to
                // this call; it is reset at the start of each run.
                _retryCount = 0;
                
                SideQuestData sideQuestData = null;
                int currentMaxRetries = MaxRetries;
                
                // Unlike GenerateSideQuestsForPawnAuto, this run leaves the auto-mode lock alone.
                // It hands its result to QueueSideQuestData, which can register directly when the
                // component is missing.
                while (_retryCount < currentMaxRetries && sideQuestData == null)
                {
                    // === 构建 prompt ===
                    string prompt = BuildSideQuestPrompt(colonist, partner, personality);
                    
                    Log.Message($"[SmartQuestGenerator] Attempt {_retryCount + 1}/{currentMaxRetries}: Starting AI request...");
                    
                    // === 发送 AI 请求（每次循环重新创建客户端）===
                    string aiResponse = null;
                    try
                    {
                        var client = new SmartQuestAIClient();
                        aiResponse = await client.QueryAsync(prompt);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[SmartQuestGenerator] AI query exception: {ex.GetType().Name} - {ex.Message}");
                    }
                    
                    // === 解析并验证 ===
                    if (!string.IsNullOrWhiteSpace(aiResponse))
                    {
                        Log.Message($"[SmartQuestGenerator] AI response received, length: {aiResponse.Length}");
                        sideQuestData = ParseAIResponse(aiResponse, colonist, partner, personality);
                        
                        if (sideQuestData != null)
                        {
                            if (!ValidateQuestData(sideQuestData))
                            {
                                Log.Warning($"[SmartQuestGenerator] 数据格式验证失败，重试 ({_retryCount + 1}/{currentMaxRetries})");
                                sideQuestData = null;
                            }
                            else
                            {
                                Log.Message($"[SmartQuestGenerator] 数据验证通过！");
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
                    
                    // === 重试逻辑 ===
                    if (sideQuestData == null)
                    {
                        // The counter advances only on a failed attempt. The delay follows the
                        // same curve as the auto path: 2000 ms after the first failure, capped at
                        // 5000 ms.
                        _retryCount++;
                        if (_retryCount < currentMaxRetries)
                        {
                            int waitTime = Math.Min(5000, 1500 + (_retryCount * 500));
                            Log.Message($"[SmartQuestGenerator] 等待 {waitTime}ms 后重试...");
                            await Task.Delay(waitTime);
                        }
                    }
                    
                    // 释放大对象
                    aiResponse = null;
                }
                
                // === 回退机制：重试耗尽后生成标配数据 ===
                if (sideQuestData == null || sideQuestData.SideQuests.Count < 5)
                {
                    // Placeholder data replaces the result once retries are exhausted, or
                    // immediately when MaxRetries is zero or less.
                    Log.Warning($"[SmartQuestGenerator] AI生成失败，使用默认任务数据");
                    sideQuestData = CreateFallbackSideQuestData(colonist, partner, personality);
                }
                
                // === 加入缓冲队列 ===
                var system = GetSideQuestSystem();
                if (system != null)
                {
                    // Does nothing when no instance has been registered yet.
                    system.QueueSideQuestData(colonist, sideQuestData);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] Error generating side quests: {ex}");
            }
        }

        /// <summary>
        /// 验证 SideQuestData 的数据完整性
        /// </summary>
        public static bool ValidateQuestData(SideQuestData data)
        {
            // 1. 基础空值检查
            if (data == null)
            {
                Log.Warning($"[SmartQuestGenerator] 验证失败: data 为 null");
                return false;
            }
            
            // 2. 检查 SideQuests
            if (data.SideQuests == null || data.SideQuests.Count < 5)
            {
                // ParseAIResponse drops items that lack task or type. For example, a response with
                // five items, one of them missing its type, arrives here with four and is
                // rejected.
                Log.Warning($"[SmartQuestGenerator] 验证失败: 任务数量不足 {data.SideQuests?.Count ?? 0}/5");
                return false;
            }
            
            // 3. 检查每个任务的完整性
            for (int i = 0; i < data.SideQuests.Count; i++)
            {
                // Each quest needs a task of at least 20 characters and a type other than None.
                // Result and Secret are not checked, and items beyond the fifth are checked too.
                var quest = data.SideQuests[i];
                
                if (string.IsNullOrWhiteSpace(quest.Task))
                {
                    Log.Warning($"[SmartQuestGenerator] 验证失败: 任务 {i} 描述为空");
                    return false;
                }
                
                // 最低20字符
                if (quest.Task.Length < 20)
                {
                    Log.Warning($"[SmartQuestGenerator] 验证失败: 任务 {i} 描述太短 ({quest.Task.Length}字符)");
                    return false;
                }
                
                if (quest.Type == SideQuestType.None)
                {
                    Log.Warning($"[SmartQuestGenerator] 验证失败: 任务 {i} 类型无效");
                    return false;
                }
            }
            
            // 4. 检查 EndingTask
            if (data.EndingTask == null)
            {
                Log.Warning($"[SmartQuestGenerator] 验证失败: 结局任务为空");
                return false;
            }
            
            if (string.IsNullOrWhiteSpace(data.EndingTask.Task))
            {
                Log.Warning($"[SmartQuestGenerator] 验证失败: 结局任务描述为空");
                return false;
            }
            
            // ParseAIResponse substitutes an outcome with an empty description when either outcome
            // object is missing, so such responses are rejected here.
            if (data.EndingTask.HighCompletion == null || string.IsNullOrWhiteSpace(data.EndingTask.HighCompletion.Description))
            {
                Log.Warning($"[SmartQuestGenerator] 验证失败: 高完成度结局描述为空");
                return false;
            }
            
            if (data.EndingTask.LowCompletion == null || string.IsNullOrWhiteSpace(data.EndingTask.LowCompletion.Description))
            {
                Log.Warning($"[SmartQuestGenerator] 验证失败: 低完成度结局描述为空");
                return false;
            }
            
            // Passing means at least five usable quests, a described ending and both outcome
            // descriptions.
            Log.Message($"[SmartQuestGenerator] 数据验证通过!");
            return true;
        }

        /// <summary>
        /// 静态方法：解析AI返回的JSON响应
        /// </summary>
        public static SideQuestData ParseAIResponse(string response, Pawn colonist, Pawn partner, string personality)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                Log.Warning($"[SmartQuestGenerator] ParseAIResponse: response is null or whitespace");
                return null;
            }
            
            // Extracts the JSON, reads side_quests into items and ending_task into an EndingTask,
            // and returns null on any parse or shape problem so the caller retries.
            try
            {
                string jsonText = ExtractJson(response);
                if (string.IsNullOrWhiteSpace(jsonText))
                {
                    Log.Warning($"[SmartQuestGenerator] ParseAIResponse: ExtractJson failed");
                    return null;
                }
                
                Log.Message($"[SmartQuestGenerator] ParseAIResponse: extracted JSON length={jsonText.Length}");
                
                // The document is disposed when the method exits; every value is read into strings
                // before that.
                using var doc = System.Text.Json.JsonDocument.Parse(jsonText);
                var root = doc.RootElement;
                
                // 解析支线任务
                if (!root.TryGetProperty("side_quests", out var sideQuestsElement) || 
                    sideQuestsElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    Log.Warning($"[SmartQuestGenerator] ParseAIResponse: missing or invalid side_quests");
                    return null;
                }
                
                Log.Message($"[SmartQuestGenerator] ParseAIResponse: found {sideQuestsElement.GetArrayLength()} quests");
                
                SideQuestData data = new SideQuestData
                {
                    ColonistName = colonist.LabelShort,
                    PartnerName = partner?.LabelShort ?? "某人",
                    Personality = personality
                };
                
                // Order counts only the items kept. For example, array items 0, 2 and 3 become
                // orders 0, 1 and 2 when item 1 is skipped.
                int order = 0;
                foreach (var item in sideQuestsElement.EnumerateArray())
                {
                    string task = GetJsonString(item, "task");
                    string typeStr = GetJsonString(item, "type");
                    string result = GetJsonString(item, "result");
                    string secret = GetJsonString(item, "secret");
                    
                    // Incomplete items are dropped rather than failing the whole parse;
                    // ValidateQuestData later catches a list that is too short.
                    if (!string.IsNullOrEmpty(task) && !string.IsNullOrEmpty(typeStr))
                    {
                        data.SideQuests.Add(new SideQuestItem
                        {
                            Task = task,
                            Type = SideQuestTypeExtensions.ParseFromChinese(typeStr),
                            Result = result,
                            Secret = secret,
                            Order = order++
                        });
                    }
                }
                
                // 解析结局任务
                if (root.TryGetProperty("ending_task", out var endingElement))
                {
                    // Without an ending_task property, EndingTask is not assigned here.
                    string endTask = GetJsonString(endingElement, "task");
                    string endType = GetJsonString(endingElement, "type");
                    
                    EndingOutcome highOutcome = null;
                    EndingOutcome lowOutcome = null;
                    
                    // When stay_in_colony is missing or unreadable, the high outcome defaults to
                    // staying and the low outcome to leaving.
                    if (endingElement.TryGetProperty("ending_high_completion", out var highElement))
                    {
                        highOutcome = new EndingOutcome
                        {
                            Description = GetJsonString(highElement, "description"),
                            StayInColony = GetJsonBool(highElement, "stay_in_colony", true)
                        };
                    }
                    
                    if (endingElement.TryGetProperty("ending_low_completion", out var lowElement))
                    {
                        lowOutcome = new EndingOutcome
                        {
                            Description = GetJsonString(lowElement, "description"),
                            StayInColony = GetJsonBool(lowElement, "stay_in_colony", false)
                        };
                    }
                    
                    // A missing outcome object becomes an empty-description outcome with the same
                    // stay defaults.
                    data.EndingTask = new EndingTask
                    {
                        Task = endTask,
                        Type = SideQuestTypeExtensions.ParseFromChinese(endType),
                        HighCompletion = highOutcome ?? new EndingOutcome { Description = "", StayInColony = true },
                        LowCompletion = lowOutcome ?? new EndingOutcome { Description = "", StayInColony = false }
                    };
                }
                
                Log.Message($"[SmartQuestGenerator] ParseAIResponse: parsed {data.SideQuests.Count} quests, endingTask={data.EndingTask != null}");
                return data;
            }
            catch (System.Text.Json.JsonException jsonEx)
            {
                Log.Warning($"[SmartQuestGenerator] ParseAIResponse JsonException: {jsonEx.Message}");
                return null;
            }
            catch (System.Exception ex)
            {
                // Also catches the InvalidOperationException that TryGetProperty throws when the
                // root is an array rather than an object.
                Log.Warning($"[SmartQuestGenerator] ParseAIResponse exception: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 从JsonElement获取字符串属性
        /// </summary>
        private static string GetJsonString(System.Text.Json.JsonElement element, string propertyName)
        {
            // Missing properties and non-string values such as numbers or null yield an empty
            // string.
            if (element.TryGetProperty(propertyName, out var prop) && 
                prop.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return prop.GetString() ?? "";
            }
            return "";
        }
        
        /// <summary>
        /// 从JsonElement获取布尔属性，支持多种格式
        /// </summary>
        private static bool GetJsonBool(System.Text.Json.JsonElement element, string propertyName, bool defaultValue)
        {
            // Accepts JSON true and false, plus strings that bool.TryParse understands, which
            // ignores case (for example "True"). Anything else returns the given default.
            if (element.TryGetProperty(propertyName, out var prop))
            {
                // 直接是 true/false
                if (prop.ValueKind == System.Text.Json.JsonValueKind.True)
                    return true;
                if (prop.ValueKind == System.Text.Json.JsonValueKind.False)
                    return false;
                
                // 字符串 "true"/"false"
                if (prop.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    if (bool.TryParse(prop.GetString(), out bool result))
                        return result;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// 静态方法：从AI响应中提取JSON主体
        /// </summary>
        private static string ExtractJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                Log.Warning($"[SmartQuestGenerator] ExtractJson: input is null or whitespace");
                return null;
            }
            
            // 打印前200字符
            string preview = text.Length > 200 ? text.Substring(0, 200) + "..." : text;
            // Logs up to 200 characters with line breaks escaped, so the preview stays on one log
            // line.
            Log.Message($"[SmartQuestGenerator] ExtractJson input preview: {preview.Replace("\n", "\\n").Replace("\r", "\\r")}");
            
            // Tries in order: a fenced block labelled json, any fenced block, the span from the
            // first { to the last }, the span from the first [ to the last ], and finally the
            // trimmed text.
            text = text.Trim();
            
            // 优先级1: 匹配 ```json ... ``` 代码块
            if (text.StartsWith("```json"))
            {
                // Seven is the length of the labelled opening fence. If no closing fence follows,
                // LastIndexOf finds the opening fence at 0 and this check fails; the generic
                // branch fails the same way, so extraction falls through to the brace search.
                int startIndex = text.IndexOf("```json") + 7;
                int endIndex = text.LastIndexOf("```");
                if (endIndex > startIndex)
                {
                    string extracted = text.Substring(startIndex, endIndex - startIndex).Trim();
                    Log.Message($"[SmartQuestGenerator] ExtractJson: found ```json block, length={extracted.Length}");
                    return extracted;
                }
            }
            
            // 优先级2: 匹配 ``` ... ``` 通用代码块
            if (text.StartsWith("```"))
            {
                int startIndex = text.IndexOf("```") + 3;
                int endIndex = text.LastIndexOf("```");
                if (endIndex > startIndex)
                {
                    string extracted = text.Substring(startIndex, endIndex - startIndex).Trim();
                    Log.Message($"[SmartQuestGenerator] ExtractJson: found ``` block, length={extracted.Length}");
                    return extracted;
                }
            }
            
            // 优先级3: 查找第一个 { 和最后一个 } 提取 JSON 对象
            int firstBrace = text.IndexOf('{');
            // Text before the first brace and after the last one, such as explanations around the
            // JSON, is dropped.
            if (firstBrace >= 0)
            {
                int lastBrace = text.LastIndexOf('}');
                if (lastBrace > firstBrace)
                {
                    string extracted = text.Substring(firstBrace, lastBrace - firstBrace + 1).Trim();
                    Log.Message($"[SmartQuestGenerator] ExtractJson: found JSON object, length={extracted.Length}");
                    return extracted;
                }
            }
            
            // 优先级4: 查找 [ 表示数组开始
            int firstBracket = text.IndexOf('[');
            // An array found here is returned, but ParseAIResponse needs an object root and
            // returns null for it.
            if (firstBracket >= 0)
            {
                int lastBracket = text.LastIndexOf(']');
                if (lastBracket > firstBracket)
                {
                    string extracted = text.Substring(firstBracket, lastBracket - firstBracket + 1).Trim();
                    Log.Message($"[SmartQuestGenerator] ExtractJson: found JSON array, length={extracted.Length}");
                    return extracted;
                }
            }
            
            // 兜底：返回原文（可能已经是清理过的 JSON）
            Log.Warning($"[SmartQuestGenerator] ExtractJson: no JSON found, returning raw text, length={text.Length}");
            // Raw text that is not JSON fails to parse, which ParseAIResponse turns into null.
            return text.Trim();
        }

        /// <summary>
        /// 将解析好的数据加入缓冲队列（由 GameComponent 主线程处理）
        /// </summary>
        public void QueueSideQuestData(Pawn colonist, SideQuestData data)
        {
            // Hands parsed data to SmartQuestGameComponent's queue. Null arguments are ignored.
            if (colonist == null || data == null) return;
            
            // 通过 GameComponent 加入缓冲队列
            var gameComponent = Current.Game?.GetComponent<SmartQuestGameComponent>();
            if (gameComponent != null)
            {
                gameComponent.EnqueueQuestData(colonist, data);
            }
            else
            {
                // 回退方案：直接注册（可能在异步环境中）
                Log.Warning($"[SmartQuestGenerator] GameComponent not found, registering directly");
                // Without the component, the data is registered directly within this call.
                RegisterQuestData(colonist, data);
            }
        }
        
        /// <summary>
        /// 直接注册（由主线程调用或回退方案使用）
        /// </summary>
        public void RegisterQuestData(Pawn colonist, SideQuestData data)
        {
            // Stores or replaces the chain under the colonist's label, then immediately creates
            // its first quest through GenerateNextQuest, the same as RegisterSideQuests.
            if (colonist == null || data == null) return;
            
            colonistSideQuests[colonist.LabelShort] = data;
            Log.Message($"[SmartQuestGenerator] 任务数据已注册到 {colonist.LabelShort}，数据项数={data.SideQuests?.Count ?? 0}");
            GenerateNextQuest(colonist);
        }
    }
}
