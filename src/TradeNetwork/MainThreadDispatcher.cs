/*
 * Lets code on other threads hand work to the game thread: callers put actions on a concurrent
 * queue, and the game component drains it each frame from GameComponentUpdate. The same component
 * also asks TradeManager to refresh on a new or loaded game and once every 60000 ticks.
 */
using System;
using System.Collections.Concurrent;
using RimWorld;
using Verse;

namespace TradeNetwork
{
    public static class MainThreadDispatcher
    {
        private static readonly ConcurrentQueue<Action> executionQueue = new ConcurrentQueue<Action>();

        public static void Enqueue(Action action)
        {
            executionQueue.Enqueue(action);
        }

        public static void Update()
        {
            // Drains until empty, so actions queued during the drain run in the same pass; a
            // throwing action is logged and the remaining actions still run.
            while (executionQueue.TryDequeue(out Action action))
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    Log.Error($"[TradeNetwork] Dispatcher Exception: {ex}");
                }
            }
        }
    }

    public class TradeNetworkGameComponent : GameComponent
    {
        /// <summary>
        /// RimWorld creates game components by reflection with this Game parameter; the argument
        /// itself is unused.
        /// </summary>
        public TradeNetworkGameComponent(Game game) { }

        public override void StartedNewGame()
        {
            base.StartedNewGame();
            TradeManager.Instance.RefreshList(); // New colony, fetch items
        }

        public override void LoadedGame()
        {
            base.LoadedGame();
            TradeManager.Instance.RefreshList(); // Saved colony, fetch items
        }

        public override void GameComponentUpdate()
        {
            base.GameComponentUpdate();
            MainThreadDispatcher.Update();
        }

        // 60000틱(1일)마다 아이템 목록 갱신
        public override void GameComponentTick()
        {
            base.GameComponentTick();
            if (Find.TickManager.TicksGame % 60000 == 0)
            {
                TradeManager.Instance.RefreshList();
            }
        }
    }
}
