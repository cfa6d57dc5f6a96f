/*
 * Holds a colonist's whole quest state: names and personality text, the list of side quests, the
 * ending task and progress counters, all saved with the game. The colonist is stored as a short
 * name rather than a reference. The name is resolved again on each access by searching the free
 * colonists on every map, then colonist pawns in caravans.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace SmartQuestGenerator
{
    public class SideQuestData : IExposable
    {
        public string ColonistName = "";
        public string PartnerName = "";
        public string Personality = "";

        public List<SideQuestItem> SideQuests = new List<SideQuestItem>();
        public EndingTask EndingTask = new EndingTask();

        /// <summary>
        /// Starts at -1, and a save without the key also loads as -1.
        /// </summary>
        public int NextQuestAvailableTick = -1;
        public int CompletedCount = 0;
        public bool IsQuestChainComplete = false;

        public int TotalCount => SideQuests?.Count ?? 0;
        /// <summary>
        /// For example, 3 of 5 gives 0.6; an empty or null list gives 0 instead of dividing by
        /// zero.
        /// </summary>
        public float CompletionRate => TotalCount > 0 ? (float)CompletedCount / TotalCount : 0f;
        /// <summary>
        /// Depends only on the count, not on the rate: 4 or more completions is high whatever
        /// TotalCount is, so with five quests 4 or 5 is high and 3 is low.
        /// </summary>
        public bool IsHighCompletion => CompletedCount >= 4;

        /// <summary>
        /// Matches on LabelShort, so when two colonists share a short name the first one found
        /// wins. Returns null when no map or caravan holds a match.
        /// </summary>
        public Pawn Colonist
        {
            get
            {
                foreach (var map in Find.Maps)
                {
                    foreach (var p in map.mapPawns.FreeColonists)
                    {
                        if (p.LabelShort == ColonistName)
                            return p;
                    }
                }
                foreach (var caravan in Find.WorldObjects.Caravans)
                {
                    foreach (var p in caravan.PawnsListForReading)
                    {
                        if (p.LabelShort == ColonistName && p.IsColonist)
                            return p;
                    }
                }
                return null;
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref ColonistName, "colonistName");
            Scribe_Values.Look(ref PartnerName, "partnerName");
            Scribe_Values.Look(ref Personality, "personality");

            // TotalCount tolerates a null list, so loading a save that lacks this node does not
            // break the counters.
            Scribe_Collections.Look(ref SideQuests, "sideQuests", LookMode.Deep);
            Scribe_Deep.Look(ref EndingTask, "endingTask");

            Scribe_Values.Look(ref CompletedCount, "completedCount", 0);
            Scribe_Values.Look(ref NextQuestAvailableTick, "nextQuestAvailableTick", -1);
            Scribe_Values.Look(ref IsQuestChainComplete, "isQuestChainComplete", false);
        }
    }
}
