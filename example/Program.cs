// Plays the host's part that Unity and the game clock have in the game: the start-up hook, two game
// scripts that wait on game time, and the clock, fed with one update's tick count per argument.
using System;
using System.Threading.Tasks;
using Undying;

GameTimeLoopHelper.Reload();
_ = TicksLoop();
_ = SixtyTicksLoop();

uint total = 0;
uint steps = 0;
foreach (var arg in args)
{
    var ticks = uint.Parse(arg);
    total += ticks;
    Console.WriteLine($"update: {ticks} ticks, total {total}");
    GameTimeLoopHelper.UpdateTicks(ticks);
    while (total / 60 > steps)
    {
        steps++;
        Console.WriteLine($"sixty-tick step {steps}");
        GameTimeLoopHelper.UpdateSixtyTicks();
    }
}

static async Task TicksLoop()
{
    while (true)
    {
        var ticks = await GameTask.GameTimeTicks();
        Console.WriteLine($"  ticks script resumed with {ticks} ticks");
    }
}

static async Task SixtyTicksLoop()
{
    while (true)
    {
        await GameTask.GameTimeSixtyTicks();
        Console.WriteLine("  sixty-tick script resumed");
    }
}
