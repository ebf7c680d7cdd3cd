/*
 * Callback the runners invoke once per Run with that Run's tick count.
 */
namespace Undying
{
    public interface IGameTimeLoopItem
    {
        bool MoveNext(uint ticks);
    }
}
