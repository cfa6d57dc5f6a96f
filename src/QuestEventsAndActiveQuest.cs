/*
 * Supplies the types used to report quest and secret events and to save active side quests.
 * QuestEvents keeps a private multicast handler that callers add to or remove from and fire
 * through Raise, which wraps its arguments in QuestEventArgs. SecretEvents exposes a public event
 * that is fired with a pawn and a secret text. ActiveQuest holds the saved state of one quest and
 * writes it through RimWorld's Scribe system.
 */
using System;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace SmartQuestGenerator
{
    public class QuestEventArgs : EventArgs
    {
        public readonly Pawn Colonist;
        public readonly ActiveQuest Quest;
        public readonly QuestEventType EventType;
        public readonly string Message;

        public QuestEventArgs(Pawn colonist, ActiveQuest quest, QuestEventType eventType, string message = "")
        {
            Colonist = colonist;
            Quest = quest;
            EventType = eventType;
            Message = message;
        }
    }

    public static class QuestEvents
    {
        /// <summary>
        /// The handler receives a single QuestEventArgs, as the invocation in Raise shows.
        /// </summary>
        private static event QuestEventHandler? EventHandlers;

        public static void RegisterHandler(QuestEventHandler handler)
        {
            EventHandlers += handler;
        }

        public static void UnregisterHandler(QuestEventHandler handler)
        {
            EventHandlers -= handler;
        }

        public static void Raise(Pawn colonist, ActiveQuest quest, QuestEventType eventType, string message)
        {
            // When no handler is registered, nothing is allocated and the call does nothing.
            if (EventHandlers != null)
            {
                var args = new QuestEventArgs(colonist, quest, eventType, message);
                // Handlers run synchronously in registration order. An exception in one of them
                // stops the later handlers and propagates to the caller.
                EventHandlers(args);
            }
        }
    }

    public static class SecretEvents
    {
        public static event Action<Pawn, string>? OnSecretReadyForChat;

        public static void RaiseSecretReady(Pawn colonist, string secretContent)
        {
            OnSecretReadyForChat?.Invoke(colonist, secretContent);
        }
    }

    public class ActiveQuest : IExposable
    {
        public string QuestId;
        public string QuestName = "";
        public string QuestDescription = "";
        public string CompletionMessage = "";
        public SideQuestType QuestType;
        /// <summary>
        /// Saved as a reference, so on load it points back to the world's existing Site object
        /// instead of a copy.
        /// </summary>
        public Site? QuestSite;
        /// <summary>
        /// Defaults to -1 until a tile is assigned. SideQuestIndex uses the same default.
        /// </summary>
        public int QuestSiteTile = -1;
        public bool IsSideQuest = true;
        public bool IsEndingTask;
        public string ColonistName = "";
        public string PartnerName = "";
        public int SideQuestIndex = -1;
        public float ThreatPoints;
        public bool IsCompleted;
        public bool IsFailed;
        public bool SkillChecked;

        /// <summary>
        /// Scribe needs a parameterless constructor to create the object when a save is loaded.
        /// </summary>
        public ActiveQuest()
        {
        }

        public void ExposeData()
        {
            // The string keys must stay unchanged, or values in existing saves will not be found
            // on load and the fields keep their defaults. QuestId has no initializer, so it would
            // then be null.
            Scribe_Values.Look(ref QuestId, "questId");
            Scribe_Values.Look(ref QuestName, "questName");
            Scribe_Values.Look(ref QuestDescription, "questDesc");
            Scribe_Values.Look(ref CompletionMessage, "completionMsg");
            Scribe_Values.Look(ref QuestType, "questType");
            Scribe_References.Look(ref QuestSite, "questSite");
            Scribe_Values.Look(ref QuestSiteTile, "questSiteTile");
            Scribe_Values.Look(ref IsSideQuest, "isSideQuest");
            Scribe_Values.Look(ref IsEndingTask, "isEndingTask");
            Scribe_Values.Look(ref ColonistName, "colonistName");
            Scribe_Values.Look(ref PartnerName, "partnerName");
            Scribe_Values.Look(ref SideQuestIndex, "sideQuestIndex");
            Scribe_Values.Look(ref ThreatPoints, "threatPoints");
            Scribe_Values.Look(ref IsCompleted, "completed");
            Scribe_Values.Look(ref IsFailed, "failed");
            Scribe_Values.Look(ref SkillChecked, "skillChecked");
        }
    }
}
