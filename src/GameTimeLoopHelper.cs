/*
 * Holds one GameTimeLoopRunner per timing and routes queued waiters and update calls to it.
 * UpdateTicks forwards its own count, while UpdateSixtyTicks always passes 60.
 */
using UnityEngine;

namespace Undying
{
    public static class GameTimeLoopHelper
    {
        /// <summary>
        /// Runs when Unity registers subsystems, so tick and sixty-tick waiters queued earlier are
        /// dropped before play starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reload()
        {
            _sixtyTicksRunner.Clear();
            _ticksRunner.Clear();
        }

        public static void AddAction(GameTimeLoopTiming timing, IGameTimeLoopItem action)
        {
            // A timing other than the two named values is dropped without being queued, so nothing
            // would ever run it.
            switch (timing)
            {
                case GameTimeLoopTiming.Ticks:
                    _ticksRunner.AddAction(action);
                    break;
                case GameTimeLoopTiming.SixtyTicks:
                    _sixtyTicksRunner.AddAction(action);
                    break;
            }
        }

        public static void UpdateTicks(uint ticks)
        {
            _ticksRunner.Run(ticks);
        }

        public static void UpdateSixtyTicks()
        {
            _sixtyTicksRunner.Run(60);
        }
        
        private static readonly GameTimeLoopRunner _sixtyTicksRunner = new GameTimeLoopRunner();
        private static readonly GameTimeLoopRunner _ticksRunner = new GameTimeLoopRunner();
    }
}
