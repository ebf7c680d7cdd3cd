/*
 * Selects which GameTimeLoopHelper runner a waiter is queued on.
 */
namespace Undying
{
    public enum GameTimeLoopTiming
    {
        Ticks = 0,
        SixtyTicks = 1,
    }
}
