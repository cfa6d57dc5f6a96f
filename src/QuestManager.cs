/*
 * Keeps a saved list of generated side quests, places each one as a world-map site near the
 * colony, and resolves them in a polling pass every 60 ticks. CreateQuest builds the quest record.
 * CreateQuestSite picks a tile, a guard faction and a site built for the quest type, then starts
 * the site's timeout, and a letter announces it. GameComponentTick checks each open quest for
 * timeout and then for its type's completion rule: a caravan or colonists reaching the site, no
 * standing hostiles on the site map, or one random skill roll for rescues. CompleteQuest,
 * FailQuest and AbandonQuest end quests the same way: a letter, a side-quest system callback, a
 * quest event, then removal of the site from the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.Sound;
using RimWorld;
using RimWorld.Planet;

namespace SmartQuestGenerator
{
    /// <summary>
    /// The constructor stores the new component in a static field, so other code reaches the
    /// running manager through Instance.
    /// </summary>
    public class QuestManager : GameComponent
    {
        /// <summary>
        /// Static, so it keeps pointing at the last constructed or loaded manager until another one
        /// replaces it.
        /// </summary>
        private static QuestManager _instance;
        public static QuestManager Instance => _instance;

        /// <summary>
        /// Holds every quest created here, including completed and failed ones. Those stay in the
        /// list and the tick skips them; in this class only AbandonQuest removes entries.
        /// </summary>
        private List<ActiveQuest> activeQuests = new List<ActiveQuest>();
        /// <summary>
        /// Next numeric suffix for QuestId. It is saved with the game, so ids keep counting after a
        /// load instead of restarting at zero.
        /// </summary>
        private int questIdCounter = 0;

        /// <summary>
        /// Returns the live list itself, not a copy, so changes made through it are seen by the
        /// tick pass.
        /// </summary>
        public List<ActiveQuest> ActiveQuests => activeQuests;

        public QuestManager(Game game) : base()
        {
            _instance = this;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // LookMode.Deep makes each ActiveQuest save and load its own fields rather than a
            // reference to an object saved elsewhere.
            Scribe_Collections.Look(ref activeQuests, "activeQuests", LookMode.Deep);
            Scribe_Values.Look(ref questIdCounter, "questIdCounter");

            // 确保加载后实例引用正确
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                _instance = this;
            }
        }

        public override void GameComponentTick()
        {
            base.GameComponentTick();

            // Checks run only on ticks divisible by 60. A quest is therefore resolved up to 59
            // ticks after its condition holds, and a repeated reject message below appears at most
            // once per 60 ticks.
            if (Find.TickManager.TicksGame % 60 != 0)
                return;

            // Walking from the end keeps the indices valid if the list shrinks during the pass.
            for (int i = activeQuests.Count - 1; i >= 0; i--)
            {
                ActiveQuest quest = activeQuests[i];
                if (quest.IsCompleted || quest.IsFailed)
                    continue;

                // Both checks return early when the quest has no site; the completion check also
                // when the site is no longer spawned in the world, and it is skipped once the
                // timeout has failed the quest.
                CheckQuestTimeout(quest);
                if (!quest.IsFailed) CheckQuestCompletion(quest);
            }
        }

        /// <summary>
        /// Fails the quest once the site's TimeoutComp reports an active timer that has passed. A
        /// site without that component never times out here. The game removes a map-less site once
        /// its timer has passed, so a site that is no longer spawned is checked as well.
        /// </summary>
        private void CheckQuestTimeout(ActiveQuest quest)
        {
            if (quest.QuestSite == null)
                return;

            TimeoutComp timeout = quest.QuestSite.GetComponent<TimeoutComp>();
            if (timeout != null && timeout.Active && timeout.Passed)
            {
                FailQuest(quest, "任务超时");
            }
        }

        /// <summary>
        /// Picks the completion rule by quest type. Types not listed in the switch are never
        /// completed by the tick pass.
        /// </summary>
        private void CheckQuestCompletion(ActiveQuest quest)
        {
            if (quest.QuestSite == null || !quest.QuestSite.Spawned)
                return;

            switch (quest.QuestType)
            {
                case SideQuestType.GatherResource:
                case SideQuestType.ReachLocation:
                    CheckCaravanAtSite(quest);
                    break;

                case SideQuestType.AttackLocation:
                    CheckCombatCompletion(quest);
                    break;

                case SideQuestType.RescueSocial:
                case SideQuestType.RescueIntellectual:
                case SideQuestType.RescueMelee:
                case SideQuestType.RescueMedical:
                    CheckRescueCompletion(quest);
                    break;
            }
        }

        /// <summary>
        /// Returns true when no partner is named, without looking for the named colonist at all.
        /// Otherwise both ColonistName and PartnerName must equal the LabelShort of some caravan
        /// pawn, so a null caravan fails. On failure it posts a reject message naming whoever is
        /// missing and returns false.
        /// </summary>
        private bool ValidateQuestParticipants(ActiveQuest quest, Caravan caravan)
        {
            if (string.IsNullOrEmpty(quest.PartnerName))
                return true;

            bool hasColonist = false;
            bool hasPartner = false;
            if (caravan != null)
            {
                foreach (var pawn in caravan.PawnsListForReading)
                {
                    if (pawn.LabelShort == quest.ColonistName) hasColonist = true;
                    if (pawn.LabelShort == quest.PartnerName) hasPartner = true;
                }
            }

            // The missing text joins both names when neither is present; otherwise it is the one
            // absent name.
            if (!hasColonist || !hasPartner)
            {
                string missing = "";
                if (!hasColonist && !hasPartner) missing = quest.ColonistName + "和" + quest.PartnerName;
                else if (!hasColonist) missing = quest.ColonistName;
                else missing = quest.PartnerName;

                Messages.Message("任务'" + quest.QuestName + "'无法进行：需要" + missing + "参与任务", MessageTypeDefOf.RejectInput, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Completes Gather and Reach quests in one of two ways. The first is a player caravan
        /// standing on the site's tile. Failing that, the second is free colonists spawned on a map
        /// generated for the site.
        /// </summary>
        private void CheckCaravanAtSite(ActiveQuest quest)
        {
            Caravan caravan = Find.WorldObjects.PlayerControlledCaravanAt(quest.QuestSite.Tile);
            if (caravan != null)
            {
                // A caravan without the required pair ends the check here, so the map path below
                // is not tried on this pass.
                if (!ValidateQuestParticipants(quest, caravan)) return;
                Log.Message($"[SmartQuestGenerator] 检测到商队在任务地点: {quest.QuestName}");
                CompleteQuest(quest);
                return;
            }

            if (quest.QuestSite.Spawned && quest.QuestSite.HasMap)
            {
                Map questMap = quest.QuestSite.Map;
                // When no partner is named, one free colonist of any name on the site map is
                // enough to complete the quest.
                if (questMap != null && questMap.mapPawns.FreeColonistsSpawnedCount > 0)
                {
                    // 检查任务殖民者是否已到场
                    if (!string.IsNullOrEmpty(quest.PartnerName))
                    {
                        // Runs the same pair check as ValidateQuestParticipants, but over the
                        // map's free colonists instead of a caravan's pawns.
                        bool hasColonist = false;
                        bool hasPartner = false;
                        foreach (var pawn in questMap.mapPawns.FreeColonists)
                        {
                            if (pawn.LabelShort == quest.ColonistName) hasColonist = true;
                            if (pawn.LabelShort == quest.PartnerName) hasPartner = true;
                        }
                        if (!hasColonist || !hasPartner)
                        {
                            string missing = "";
                            if (!hasColonist && !hasPartner) missing = quest.ColonistName + "和" + quest.PartnerName;
                            else if (!hasColonist) missing = quest.ColonistName;
                            else missing = quest.PartnerName;
                            Messages.Message("任务'" + quest.QuestName + "'无法进行：需要" + missing + "参与任务", MessageTypeDefOf.RejectInput, true);
                            return;
                        }
                    }

                    Log.Message($"[SmartQuestGenerator] 检测到殖民者在任务地图: {quest.QuestName}");
                    CompleteQuest(quest);
                }
            }
        }

        /// <summary>
        /// Waits until the site has a generated map. It then completes the quest when no pawn on
        /// the map is alive, standing and in a faction hostile to the player. Pawns with no
        /// faction, and downed enemies, do not block completion, and a map that never held hostiles
        /// completes on the first check.
        /// </summary>
        private void CheckCombatCompletion(ActiveQuest quest)
        {
            if (!quest.QuestSite.HasMap)
                return;

            Map questMap = quest.QuestSite.Map;
            var hostilePawns = questMap.mapPawns.AllPawns
                .Where(p => p.Faction != null && p.Faction.HostileTo(Faction.OfPlayer) && !p.Dead && !p.Downed)
                .ToList();

            if (hostilePawns.Count == 0)
            {
                if (!string.IsNullOrEmpty(quest.PartnerName))
                {
                    bool hasColonist = false;
                    bool hasPartner = false;
                    foreach (var pawn in questMap.mapPawns.FreeColonists)
                    {
                        if (pawn.LabelShort == quest.ColonistName) hasColonist = true;
                        if (pawn.LabelShort == quest.PartnerName) hasPartner = true;
                    }
                    // When a partner is named, both colonists must be free colonists on this map.
                    // Their absence keeps the quest open, and the message speaks of joining the
                    // fight.
                    if (!hasColonist || !hasPartner)
                    {
                        string missing = "";
                        if (!hasColonist && !hasPartner) missing = quest.ColonistName + "和" + quest.PartnerName;
                        else if (!hasColonist) missing = quest.ColonistName;
                        else missing = quest.PartnerName;
                        Messages.Message("任务'" + quest.QuestName + "'无法进行：需要" + missing + "参与战斗", MessageTypeDefOf.RejectInput, true);
                        return;
                    }
                }
                CompleteQuest(quest);
            }
        }

        /// <summary>
        /// Resolves a rescue quest with a single random skill roll once free colonists are on the
        /// site map.
        /// </summary>
        private void CheckRescueCompletion(ActiveQuest quest)
        {
            if (!quest.QuestSite.HasMap)
                return;

            // SkillChecked makes the roll happen at most once per quest, whatever its outcome.
            if (quest.SkillChecked)
                return;

            var colonists = quest.QuestSite.Map.mapPawns.FreeColonists.ToList();
            // An empty map or a missing named pair returns before SkillChecked is set, so the
            // check is tried again on later passes.
            if (colonists.Count == 0)
                return;

            if (!string.IsNullOrEmpty(quest.PartnerName))
            {
                bool hasColonist = false;
                bool hasPartner = false;
                foreach (var c in colonists)
                {
                    if (c.LabelShort == quest.ColonistName) hasColonist = true;
                    if (c.LabelShort == quest.PartnerName) hasPartner = true;
                }
                if (!hasColonist || !hasPartner)
                {
                    string missing = "";
                    if (!hasColonist && !hasPartner) missing = quest.ColonistName + "和" + quest.PartnerName;
                    else if (!hasColonist) missing = quest.ColonistName;
                    else missing = quest.PartnerName;
                    Messages.Message("任务'" + quest.QuestName + "'无法进行：需要" + missing + "参与任务", MessageTypeDefOf.RejectInput, true);
                    return;
                }
            }

            // The skill comes from the quest type. A null skill leaves the quest open with no
            // roll, for the timeout or other callers to end.
            SkillDef skillDef = quest.QuestType.GetSkillDef();
            if (skillDef == null)
                return;

            // Uses the highest level among all free colonists on the map, not only the named ones.
            // Because OrderByDescending is a stable sort, a tie goes to the colonist listed first.
            Pawn bestPawn = colonists.OrderByDescending(p => p.skills.GetSkill(skillDef).Level).First();
            int skillLevel = bestPawn.skills.GetSkill(skillDef).Level;

            // Levels 0 to 9 give 25%, 10 to 14 give 50%, 15 and 16 give 75%, and 17 and up give
            // 90%. For example, a best level of 16 rolls at 0.75 and a level of 17 rolls at 0.9.
            float successRate;
            if (skillLevel < 10) successRate = 0.25f;
            else if (skillLevel < 15) successRate = 0.5f;
            else if (skillLevel < 17) successRate = 0.75f;
            else successRate = 0.9f;

            // Set before rolling so that neither outcome can lead to a second roll.
            quest.SkillChecked = true;

            if (Rand.Chance(successRate))
            {
                CompleteQuest(quest);
            }
            else
            {
                // The failure reason names the colonist who rolled and the skill's label.
                FailQuest(quest, $"{bestPawn.LabelShort}的{skillDef.LabelCap}检定失败");
            }
        }

        /// <summary>
        /// Builds and registers a side quest and returns it. When no site can be made, it returns
        /// null and registers nothing. Ending tasks get a prefix on their display name, though the
        /// failure log uses the unprefixed name. Threat points are drawn uniformly between 1000 and
        /// 10000 and are used only by the site types that take them. The creation event gets the
        /// colonist looked up by name, which is null when no colonist carries that label.
        /// </summary>
        public ActiveQuest CreateQuest(SideQuestType type, string name, string description, string completionMessage, string colonistName, int sideQuestIndex, bool isEndingTask, string partnerName = "")
        {
            string finalName = name;
            if (isEndingTask)
            {
                finalName = "【结局】" + name;
            }

            // QuestId uses the counter and then increments it, so the first quest is SQG_0. The
            // counter advances even when site creation then fails, which leaves a gap in the ids.
            ActiveQuest quest = new ActiveQuest
            {
                QuestId = $"SQG_{questIdCounter++}",
                QuestName = finalName,
                QuestDescription = description,
                CompletionMessage = completionMessage,
                QuestType = type,
                IsSideQuest = true,
                IsEndingTask = isEndingTask,
                ColonistName = colonistName,
                PartnerName = partnerName,
                SideQuestIndex = sideQuestIndex,
                ThreatPoints = Rand.Range(1000f, 10000f)
            };

            Site site = CreateQuestSite(quest);
            if (site == null)
            {
                Log.Error("[SmartQuestGenerator] Failed to create site for quest " + name);
                return null;
            }

            quest.QuestSite = site;
            quest.QuestSiteTile = site.Tile;
            activeQuests.Add(quest);

            // The letter and the creation event go out only after the quest has its site and is in
            // the list, so the letter can target the site.
            SendQuestLetter(quest, isEndingTask ? "结局任务已开启" : "新支线任务已开启");
            QuestEvents.Raise(FindColonistByName(colonistName), quest, QuestEventType.TaskCreated, "已开始新任务: " + finalName);

            return quest;
        }

        /// <summary>
        /// Sends a neutral letter titled with the given prefix and the quest name, targeting the
        /// site when there is one. Any exception, including one from a null description, is logged
        /// and the letter is not sent.
        /// </summary>
        private void SendQuestLetter(ActiveQuest quest, string title)
        {
            try
            {
                string body = quest.QuestDescription;
                // Descriptions over 500 characters are cut to 497 characters plus an ellipsis, so
                // the body never exceeds 500 characters.
                if (body.Length > 500)
                    body = body.Substring(0, 497) + "...";

                Find.LetterStack.ReceiveLetter(
                    title + ": " + quest.QuestName,
                    body,
                    LetterDefOf.NeutralEvent,
                    quest.QuestSite != null ? new GlobalTargetInfo(quest.QuestSite) : GlobalTargetInfo.Invalid
                );
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] Failed to send quest letter: {ex}");
            }
        }

        /// <summary>
        /// Finds a tile and a guard faction, builds the site for the quest type, adds it to the
        /// world and starts its timeout. It returns null, with nothing added, when the tile search
        /// or the site builder fails. The faction may be null; each builder decides whether to
        /// substitute the player's faction.
        /// </summary>
        private Site CreateQuestSite(ActiveQuest quest)
        {
            PlanetTile tile = FindColonyAdjacentTile();
            if (tile == PlanetTile.Invalid)
            {
                Log.Error("[SmartQuestGenerator] Could not find valid tile near colony");
                return null;
            }

            // 找一个非玩家派系来做任务据点的守卫方
            Faction siteFaction = FindEnemyFaction();

            // Gather and Reach sites ignore the chosen faction and the threat points; only the
            // hostile types and the default branch use them.
            Site site = null;
            switch (quest.QuestType)
            {
                case SideQuestType.GatherResource:
                    site = CreateGatherSite(tile);
                    break;

                case SideQuestType.AttackLocation:
                    site = CreateAttackSite(tile, siteFaction, quest.ThreatPoints);
                    break;

                case SideQuestType.RescueSocial:
                case SideQuestType.RescueIntellectual:
                case SideQuestType.RescueMelee:
                case SideQuestType.RescueMedical:
                    site = CreateRescueSite(tile, siteFaction, quest.ThreatPoints);
                    break;

                case SideQuestType.ReachLocation:
                    site = CreateReachSite(tile);
                    break;

                default:
                    site = CreateGenericSite(tile, siteFaction, quest.ThreatPoints);
                    break;
            }

            if (site == null)
            {
                Log.Error("[SmartQuestGenerator] Failed to create site for quest");
                return null;
            }

            // The site is added to the world before its timeout starts and before the caller
            // stores it on the quest.
            Find.WorldObjects.Add(site);

            TimeoutComp timeout = site.GetComponent<TimeoutComp>();
            if (timeout != null)
            {
                // 300000 ticks is five in-game days at 60,000 ticks per day. A site without a
                // TimeoutComp gets no deadline.
                timeout.StartTimeout(300000);
            }

            Log.Message($"[SmartQuestGenerator] 创建任务据点: {quest.QuestName}, 类型={quest.QuestType}, 威胁等级={quest.ThreatPoints}");

            return site;
        }

        /// <summary>
        /// 创建一个通用据点（优先使用Outpost，否则依次尝试其他SitePartDef）
        /// </summary>
        private Site CreateGenericSite(PlanetTile tile, Faction faction, float threatPoints)
        {
            // 优先使用Outpost
            SitePartDef outpostDef = DefDatabase<SitePartDef>.GetNamedSilentFail("Outpost");
            // Def names are tried in a fixed order, Outpost and then each fallback, and the first
            // that exists is used. A null faction becomes the player's faction in every branch.
            if (outpostDef != null)
            {
                return SiteMaker.MakeSite(outpostDef, tile, faction ?? Faction.OfPlayer, true, threatPoints, null);
            }

            // 备选：依次尝试其他SitePartDef
            string[] fallbackDefNames = { "BanditGang", "ManhunterPack", "RefugeePod", "TravelerGroup" };
            foreach (string defName in fallbackDefNames)
            {
                SitePartDef fallbackDef = DefDatabase<SitePartDef>.GetNamedSilentFail(defName);
                if (fallbackDef != null)
                {
                    return SiteMaker.MakeSite(fallbackDef, tile, faction ?? Faction.OfPlayer, true, threatPoints, null);
                }
            }

            // 最终备选：使用TryMakeSite_SingleSitePart让系统自动选择
            Site fallbackSite = SiteMaker.TryMakeSite_SingleSitePart("Outpost", tile, faction ?? Faction.OfPlayer, true, null, true, threatPoints);
            // If this tag-based attempt also returns null, the quest gets no site and CreateQuest
            // returns null.
            if (fallbackSite != null)
                return fallbackSite;

            Log.Warning("[SmartQuestGenerator] Could not create proper site, quest will not appear on world map");
            return null;
        }

        /// <summary>
        /// 创建攻击任务据点（优先使用Outpost，其次BanditGang）
        /// </summary>
        private Site CreateAttackSite(PlanetTile tile, Faction faction, float threatPoints)
        {
            // Unlike the generic builder, this passes the faction through unchanged, so a null
            // from FindEnemyFaction reaches SiteMaker as null.
            SitePartDef partDef = DefDatabase<SitePartDef>.GetNamedSilentFail("Outpost");
            if (partDef != null)
            {
                return SiteMaker.MakeSite(partDef, tile, faction, true, threatPoints, null);
            }

            partDef = DefDatabase<SitePartDef>.GetNamedSilentFail("BanditGang");
            if (partDef != null)
            {
                return SiteMaker.MakeSite(partDef, tile, faction, true, threatPoints, null);
            }

            // 备选：用tags搜索
            Log.Warning("[SmartQuestGenerator] No Outpost/BanditGang SitePartDef found, trying tag-based search");
            return SiteMaker.TryMakeSite_SingleSitePart("Outpost", tile, faction, true, null, true, threatPoints);
        }

        /// <summary>
        /// 创建采集任务据点（物资堆，无敌对派系）
        /// </summary>
        private Site CreateGatherSite(PlanetTile tile)
        {
            // 用ItemStash（物资堆）
            SitePartDef stashDef = DefDatabase<SitePartDef>.GetNamedSilentFail("ItemStash");
            if (stashDef != null)
            {
                // ItemStash is made with no faction and no threat points.
                return SiteMaker.MakeSite(stashDef, tile, null, false);
            }

            // 备选：Outpost
            SitePartDef outpostDef = DefDatabase<SitePartDef>.GetNamedSilentFail("Outpost");
            if (outpostDef != null)
            {
                // The fallbacks here use the player's faction, as the reach site does.
                return SiteMaker.MakeSite(outpostDef, tile, Faction.OfPlayer, false);
            }

            // 最终备选
            return SiteMaker.TryMakeSite_SingleSitePart("Outpost", tile, Faction.OfPlayer, false);
        }

        /// <summary>
        /// 创建抵达目标据点（无威胁，仅作为目的地标记）
        /// </summary>
        private Site CreateReachSite(PlanetTile tile)
        {
            // No threat points are passed, and the player's faction owns the site in both
            // branches.
            SitePartDef outpostDef = DefDatabase<SitePartDef>.GetNamedSilentFail("Outpost");
            if (outpostDef != null)
            {
                return SiteMaker.MakeSite(outpostDef, tile, Faction.OfPlayer, false);
            }

            return SiteMaker.TryMakeSite_SingleSitePart("Outpost", tile, Faction.OfPlayer, false);
        }

        /// <summary>
        /// 创建救援任务据点
        /// </summary>
        private Site CreateRescueSite(PlanetTile tile, Faction faction, float threatPoints)
        {
            // 优先用PrisonerWillingToJoin（囚犯愿意加入）
            SitePartDef prisonerDef = DefDatabase<SitePartDef>.GetNamedSilentFail("PrisonerWillingToJoin");
            // The first choice passes the faction as it is, which may be null; the two fallbacks
            // use the player's faction in place of null.
            if (prisonerDef != null)
            {
                return SiteMaker.MakeSite(prisonerDef, tile, faction, true, threatPoints);
            }

            // 备选：Outpost
            SitePartDef outpostDef = DefDatabase<SitePartDef>.GetNamedSilentFail("Outpost");
            if (outpostDef != null)
            {
                return SiteMaker.MakeSite(outpostDef, tile, faction ?? Faction.OfPlayer, true, threatPoints);
            }

            return SiteMaker.TryMakeSite_SingleSitePart("Outpost", tile, faction ?? Faction.OfPlayer, true, null, true, threatPoints);
        }

        /// <summary>
        /// Searches three widening distance bands and returns the first tile found. It returns
        /// PlanetTile.Invalid if all three searches fail or one throws; the exception is logged as
        /// a warning rather than passed up to CreateQuestSite.
        /// </summary>
        private PlanetTile FindColonyAdjacentTile()
        {
            try
            {
                // 优先寻找距离殖民地3-15格的地块，这样商队需要走一段距离才能到达
                PlanetTile tile;
                if (TileFinder.TryFindNewSiteTile(out tile, 3, 15, false, null, 0.5f,
                    true, TileFinderMode.Near))
                {
                    return tile;
                }

                // 如果3-15格内找不到，扩大范围到2-30
                if (TileFinder.TryFindNewSiteTile(out tile, 2, 30, false, null, 0.5f,
                    true, TileFinderMode.Near))
                {
                    return tile;
                }

                // 最后尝试1-100格
                if (TileFinder.TryFindNewSiteTile(out tile, 1, 100, false, null, 0.5f,
                    true, TileFinderMode.Near))
                {
                    return tile;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[SmartQuestGenerator] FindColonyAdjacentTile failed: " + ex.Message);
            }
            return PlanetTile.Invalid;
        }

        /// <summary>
        /// 找一个与玩家敌对的非玩家派系（用于任务据点的战力和外观）
        /// </summary>
        private Faction FindEnemyFaction()
        {
            // 优先找敌对派系
            var hostileFactions = Find.FactionManager.AllFactions
                .Where(f => !f.IsPlayer && !f.defeated && !f.Hidden && f.HostileTo(Faction.OfPlayer))
                .ToList();

            // Hostile, visible, undefeated factions other than the player's are preferred, and one
            // is picked at random.
            if (hostileFactions.Count > 0)
            {
                return hostileFactions.RandomElement();
            }

            // 备选：任何非玩家、未覆灭的派系
            var anyFactions = Find.FactionManager.AllFactions
                .Where(f => !f.IsPlayer && !f.defeated && !f.Hidden)
                .ToList();

            // Falls back to any visible, undefeated non-player faction, chosen at random, and
            // returns null when even that list is empty.
            return anyFactions.Count > 0 ? anyFactions.RandomElement() : null;
        }

        /// <summary>
        /// Marks the quest completed. For ending tasks it first replaces CompletionMessage with the
        /// high or low ending text from the colonist's side-quest record. It then sends the success
        /// letter, notifies the side-quest system, raises the completion event with that message
        /// and removes the site from the world.
        /// </summary>
        public void CompleteQuest(ActiveQuest quest)
        {
            // A second call returns here, so no second letter or event is produced.
            if (quest.IsCompleted) return;

            quest.IsCompleted = true;

            if (quest.IsEndingTask)
            {
                var system = SmartQuestGenerator.GetSideQuestSystem();
                if (system != null)
                {
                    var record = system.GetSideQuestData(FindColonistByName(quest.ColonistName));
                    if (record != null)
                    {
                        // Fewer than four completed side quests selects the low text and four or
                        // more selects the high text. For example, 3 gives LowCompletion and 4
                        // gives HighCompletion. A missing ending or description gives an empty
                        // message.
                        quest.CompletionMessage = record.IsHighCompletion
                            ? record.EndingTask?.HighCompletion?.Description ?? ""
                            : record.EndingTask?.LowCompletion?.Description ?? "";
                    }
                }
            }

            // The letter is sent before CleanupQuestSite, so its target still refers to the site.
            // An empty message is replaced by a default body inside SendQuestCompleteLetter.
            SendQuestCompleteLetter(quest, true);

            // Looked up before the outcome is applied: a colonist who leaves is no longer found.
            Pawn colonist = FindColonistByName(quest.ColonistName);
            var sideQuestSystem = SmartQuestGenerator.GetSideQuestSystem();
            if (sideQuestSystem != null)
            {
                sideQuestSystem.OnQuestCompleted(quest);
            }

            QuestEvents.Raise(colonist, quest, QuestEventType.TaskCompleted, quest.CompletionMessage);

            CleanupQuestSite(quest);
        }

        /// <summary>
        /// Failure follows the same order as completion. For ending tasks, though, the letter shows
        /// the low ending text instead of the reason, while the event message always carries the
        /// reason.
        /// </summary>
        public void FailQuest(ActiveQuest quest, string reason = "")
        {
            if (quest.IsFailed) return;

            quest.IsFailed = true;

            if (quest.IsEndingTask)
            {
                var system = SmartQuestGenerator.GetSideQuestSystem();
                if (system != null)
                {
                    var record = system.GetSideQuestData(FindColonistByName(quest.ColonistName));
                    if (record != null)
                    {
                        quest.CompletionMessage = record.EndingTask?.LowCompletion?.Description ?? "";
                    }
                }
            }

            // An empty reason, or an ending task with no low text, hands the letter an empty
            // string, which SendQuestCompleteLetter replaces with its default failure body. The
            // string passed is never null, so failure letters from here never fall back to
            // CompletionMessage.
            string finalReason = quest.IsEndingTask ? quest.CompletionMessage : reason;
            SendQuestCompleteLetter(quest, false, finalReason);

            // Looked up before the outcome is applied: a colonist who leaves is no longer found.
            Pawn colonist = FindColonistByName(quest.ColonistName);
            var sideQuestSystem = SmartQuestGenerator.GetSideQuestSystem();
            if (sideQuestSystem != null)
            {
                sideQuestSystem.OnQuestFailed(quest);
            }

            // The reason is appended in parentheses only when it is non-empty.
            string message = string.IsNullOrEmpty(reason)
                ? "任务失败: " + quest.QuestName
                : "任务失败: " + quest.QuestName + " (" + reason + ")";
            QuestEvents.Raise(colonist, quest, QuestEventType.TaskFailed, message);

            CleanupQuestSite(quest);
        }

        /// <summary>
        /// Picks a positive or negative letter. The body is the explicit message when it is not
        /// null and CompletionMessage otherwise, with a default text when the result is empty.
        /// Bodies over 300 characters are cut to 297 plus an ellipsis. Exceptions are logged and
        /// the letter is skipped.
        /// </summary>
        private void SendQuestCompleteLetter(ActiveQuest quest, bool success, string message = null)
        {
            try
            {
                string title = success ? "任务完成" : "任务失败";

                string body = message ?? quest.CompletionMessage;
                if (string.IsNullOrEmpty(body))
                {
                    body = success ? "任务已成功完成" : "任务失败了";
                }

                if (body.Length > 300)
                    body = body.Substring(0, 297) + "...";

                LetterDef letterDef = success ? LetterDefOf.PositiveEvent : LetterDefOf.NegativeEvent;

                Find.LetterStack.ReceiveLetter(
                    title + ": " + quest.QuestName,
                    body,
                    letterDef,
                    quest.QuestSite != null ? new GlobalTargetInfo(quest.QuestSite) : GlobalTargetInfo.Invalid
                );
            }
            catch (Exception ex)
            {
                Log.Error($"[SmartQuestGenerator] Failed to send quest complete letter: {ex}");
            }
        }

        /// <summary>
        /// Removes the site only while it is spawned and has no generated map; a site whose map
        /// exists stays among the world objects.
        /// </summary>
        private void CleanupQuestSite(ActiveQuest quest)
        {
            if (quest.QuestSite != null && quest.QuestSite.Spawned && !quest.QuestSite.HasMap)
            {
                Find.WorldObjects.Remove(quest.QuestSite);
            }
        }

        /// <summary>
        /// Unlike completion and failure, this also takes the quest out of activeQuests, so it
        /// disappears from ActiveQuests. For an ending task, both the letter and
        /// HandleEndingTaskAbandoned depend on finding the side-quest system and the colonist's
        /// record. If either lookup returns null, no letter is sent.
        /// </summary>
        public void AbandonQuest(ActiveQuest quest)
        {
            quest.IsFailed = true;
            // Looked up before the outcome is applied: a colonist who leaves is no longer found.
            Pawn colonist = FindColonistByName(quest.ColonistName);

            if (quest.IsEndingTask)
            {
                var system = SmartQuestGenerator.GetSideQuestSystem();
                if (system != null)
                {
                    var record = system.GetSideQuestData(FindColonistByName(quest.ColonistName));
                    if (record != null)
                    {
                        quest.CompletionMessage = record.EndingTask?.LowCompletion?.Description ?? "任务已放弃";
                        SendQuestCompleteLetter(quest, false, quest.CompletionMessage);
                        // The record handler runs after the letter and before the general
                        // OnQuestFailed call below.
                        system.HandleEndingTaskAbandoned(quest, record);
                    }
                }
            }
            else
            {
                SendQuestCompleteLetter(quest, false, "任务已放弃");
            }

            var sideQuestSystem = SmartQuestGenerator.GetSideQuestSystem();
            if (sideQuestSystem != null)
            {
                sideQuestSystem.OnQuestFailed(quest);
            }

            QuestEvents.Raise(colonist, quest, QuestEventType.TaskFailed, "任务已放弃");

            CleanupQuestSite(quest);

            activeQuests.Remove(quest);

            Log.Message($"[SmartQuestGenerator] 任务已放弃: {quest.QuestName}");
        }

        /// <summary>
        /// Returns the first free colonist on any map whose short label equals the name, and then
        /// the first colonist in any caravan. It returns null for an empty name or when nothing
        /// matches. When two colonists share a label, maps are searched first and the earlier match
        /// wins.
        /// </summary>
        private Pawn FindColonistByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // 优先搜索当前地图
            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.FreeColonists)
                {
                    if (pawn.LabelShort == name)
                        return pawn;
                }
            }

            // 搜索商队队员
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
    }
}
