/*
 * Tests the pool of instrument timers: default setup, handing out and releasing timers, and which
 * setups are refused. The first test builds the default pool, drains it through GetFreeTimer, then
 * releases timers to check which ids come back. The second test checks that bad counts, reserved
 * ids or null lists throw before any pool exists, and that a reserved id of zero leaves nothing
 * reserved.
 */
using Brimerel.MIP.Platform.ExecutionEngine;
using Xunit;

public class InstrumentTimerManagerTests
{
    [Fact]
    public void Timers_are_numbered_from_one_and_the_reserved_one_is_never_handed_out()
    {
        var timers = new InstrumentTimerManager();
        timers.InitializeInstrumentTimers();

        // The default pool has five timers, and timer 1 is held back, so only 2 to 5 start out
        // free.
        Assert.Equal(new uint[] { 1, 2, 3, 4, 5 }, timers.TimersInInstrument);
        Assert.Equal(new uint[] { 2, 3, 4, 5 }, timers.FreeTimers);
        var taken = new List<uint>();
        // GetFreeTimer returns false once the pool is empty, which ends the loop after the four
        // free timers.
        while (timers.GetFreeTimer(out var timer))
        {
            taken.Add(timer);
        }
        Assert.Equal(new uint[] { 2, 3, 4, 5 }, taken);
        // The used list counts the reserved timer 1 as well as the four taken here.
        Assert.Equal(new uint[] { 1, 2, 3, 4, 5 }, timers.CurrentlyUsedTimers);

        // The reserved timer and an id outside the pool both give false, while a timer that was
        // handed out can be released and handed out again.
        Assert.False(timers.ReleaseTimer(1));
        Assert.False(timers.ReleaseTimer(9));
        Assert.True(timers.ReleaseTimer(3));
        Assert.True(timers.GetFreeTimer(out var again));
        Assert.Equal(3u, again);
    }

    [Fact]
    public void Wrong_setups_are_refused()
    {
        var timers = new InstrumentTimerManager();
        Assert.Throws<ArgumentOutOfRangeException>(() => timers.InitializeInstrumentTimers(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => timers.InitializeInstrumentTimers(3, 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => timers.InitializeInstrumentTimers(new uint[] { 1, 2 }, new uint[] { 1, 9 }));
        Assert.Throws<ArgumentNullException>(() => timers.InitializeInstrumentTimers(null));

        // With a reserved id of 0, nothing is held back and both timers are free.
        timers.InitializeInstrumentTimers(2, 0);
        Assert.Empty(timers.ReservedTimers);
        Assert.Equal(new uint[] { 1, 2 }, timers.FreeTimers);
    }
}
