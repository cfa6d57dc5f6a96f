/*
 * Keeps one side quest system per game, publishes it through the static SmartQuestGenerator
 * holder, and feeds it quest data that was queued for later registration. Starting or loading a
 * game creates the system only if none exists, then publishes it. Loading also sets up the RimTalk
 * secret injection and integration. Each tick advances the system and then drains the pending list
 * into it.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using System.Linq;

namespace SmartQuestGenerator
{
    public class SmartQuestGameComponent : GameComponent
    {
        private SideQuestSystem _sideQuestSystem;
        /// <summary>
        /// Entries wait here until the next GameComponentTick registers them. The list is not
        /// written by ExposeData, so anything still queued when the game is saved is not stored.
        /// </summary>
        private List<(Pawn colonist, SideQuestData data)> pendingQuests = new List<(Pawn, SideQuestData)>();

        /// <summary>
        /// RimWorld creates game components through a constructor taking the Game; the argument
        /// itself is not used.
        /// </summary>
        public SmartQuestGameComponent(Game game) { }

        public override void StartedNewGame()
        {
            base.StartedNewGame();
            InitializeSystems();
            RimTalkSecretInjection.Initialize();
        }

        public override void LoadedGame()
        {
            base.LoadedGame();
            InitializeSystems();
            RimTalkSecretInjection.Initialize();
            RimTalkIntegration.InitializeIntegration();
        }

        private void InitializeSystems()
        {
            // An instance already restored from the save by ExposeData is kept; a new one is
            // created only when the field is still null.
            if (_sideQuestSystem == null)
            {
                _sideQuestSystem = new SideQuestSystem();
            }
            SmartQuestGenerator.SetSideQuestSystem(_sideQuestSystem);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref _sideQuestSystem, "sideQuestSystem");
            // Publishes the loaded instance as soon as loading finishes, so the static accessor
            // does not point at a previous game's system.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                SmartQuestGenerator.SetSideQuestSystem(_sideQuestSystem);
            }
        }

        public override void GameComponentTick()
        {
            base.GameComponentTick();
            _sideQuestSystem?.Tick();

            // 在这里处理 pending 队列（是主线程）
            if (pendingQuests.Count > 0)
            {
                // The loop walks a copy and the shared list is cleared first, so entries added
                // during registration stay queued for the next tick. The copy and clear hold the
                // list's lock, as background threads add to it.
                List<(Pawn colonist, SideQuestData data)> toProcess;
                lock (pendingQuests)
                {
                    toProcess = pendingQuests.ToList();
                    pendingQuests.Clear();
                }
                foreach (var (colonist, data) in toProcess)
                {
                    // Pairs with a null colonist or null data are dropped without being logged.
                    if (colonist != null && data != null)
                    {
                        Log.Message($"[SmartQuestGenerator] GameComponentTick 中处理任务，colonist={colonist.LabelShort}");
                        _sideQuestSystem?.RegisterQuestData(colonist, data);
                    }
                }
            }
        }

        // 供后台线程调用的入队方法
        public void EnqueueQuestData(Pawn colonist, SideQuestData data)
        {
            lock (pendingQuests)
            {
                pendingQuests.Add((colonist, data));
            }
            Log.Message($"[SmartQuestGenerator] 任务已加入待处理队列，colonist={colonist?.LabelShort ?? "null"}");
        }
    }
}
