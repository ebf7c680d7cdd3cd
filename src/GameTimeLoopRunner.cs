using System.Collections.Generic;
using UnityEngine.Profiling;

namespace Undying
{
    /// <summary>
    /// Holds waiting items in two stages so an item added during an update runs on the following
    /// update, not the current one.
    /// </summary>
    public class GameTimeLoopRunner
    {
        public void Run(uint ticks)
        {
            // Items queued since the last Run become this Run's batch; those added by the callbacks
            // below stay queued for the next Run.
            while (waitQueue.Count > 0)
            {
                loopItems.Add(waitQueue.Dequeue());
            }
            
            // Every item runs exactly once here; the return value of MoveNext is ignored and the
            // list is emptied afterwards, so an item wanting another update must add itself again.
            foreach (var loopItem in loopItems)
            {
                if (loopItem == null)
                {
                    continue;
                }
                loopItem.MoveNext(ticks);
            }
            loopItems.Clear();
        }

        public void Clear()
        {
            loopItems.Clear();
            waitQueue.Clear();
        }

        public void AddAction(IGameTimeLoopItem action)
        {
            waitQueue.Enqueue(action);
        }

        public List<IGameTimeLoopItem> loopItems = new List<IGameTimeLoopItem>();
        public Queue<IGameTimeLoopItem> waitQueue = new Queue<IGameTimeLoopItem>();
    }
}
