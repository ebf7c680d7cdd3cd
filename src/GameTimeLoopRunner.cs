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
            
            // Items queued since the last Run, including those added by the callbacks above,
            // become the batch for the next Run.
            loopItems.Clear();
            while (waitQueue.Count > 0)
            {
                loopItems.Add(waitQueue.Dequeue());
            }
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
