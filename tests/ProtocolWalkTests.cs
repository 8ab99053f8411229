/*
 * Runs protocols with loops and areas through the engine and checks the walk from the commands the
 * instrument receives and the results recorded. Each test builds a session with EngineRig, listens
 * to engine events where needed, runs the session and then compares rig.Sent, session.Results and
 * the run log. MakeSession takes the plate count first; the tests pass steps out of order so that
 * the OrderNumber sorting shows in the results.
 */
using System.Diagnostics;
using Brimerel.MIP.Platform.Domain;
using Xunit;
using static EngineRig;

public class ProtocolWalkTests
{
    [Fact]
    public void A_kinetic_loop_repeats_its_body_with_an_instrument_timer_and_background_shake()
    {
        using var rig = new EngineRig();
        // Two iterations that are 300 ms apart, with background shaking turned on around the loop.
        var loop = new KineticLoopStep { OrderNumber = 1, LoopCount = 2, IterationInterval = TimeSpan.FromMilliseconds(300), BackGroundShake = true };
        var measure = Measurement(1, loop);
        var action = new ProtocolStep { Type = StepType.Action, OrderNumber = 2, ParentStep = loop };
        var session = rig.MakeSession(1, loop, action, measure);
        var clock = Stopwatch.StartNew();

        rig.Run(session);

        // The second iteration waits for the instrument timer, so at least one 300 ms interval has
        // to pass.
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(300));
        // Plate, connection and version commands are filtered out. Each remaining command is
        // reduced to its verb and first argument, and MeasSk is reduced to its verb alone.
        var walk = rig.Sent.Where(c => !c.StartsWith("PlateSk") && !c.StartsWith("ConSk") && !c.StartsWith("VerSk"))
            .Select(c => c.Split(' ')[0] + (c.StartsWith("MeasSk") ? "" : " " + c.Split(' ')[1])).ToList();
        // Shaking starts once before the loop and stops once after it. Each iteration starts the
        // timer, and every iteration after the first waits on the timer before starting it again.
        Assert.Equal(new[]
        {
            "ShakeSk on", "TimerSk start", "MeasSk", "ActSk " + action.Id,
            "TimerSk wait", "TimerSk start", "MeasSk", "ActSk " + action.Id, "ShakeSk off"
        }, walk);
        // Timer 2 is the first free timer, because timer 1 is reserved, and 300 is the interval in
        // milliseconds.
        Assert.Contains("TimerSk start 2 300", rig.Sent);
        // Eight results: four wells measured in iteration 0, then in iteration 1. The action step
        // adds no results.
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 1, 1 }, session.Results.Select(r => r.Iteration));
        Assert.Equal(2, rig.RunLog.Count(l => l.Type == MessageType.KineticIterationStart));
    }

    [Fact]
    public void A_loop_around_one_measurement_goes_to_the_instrument_as_one_step()
    {
        using var rig = new EngineRig();
        var loop = new KineticLoopStep { OrderNumber = 1, LoopCount = 3 };
        var measure = Measurement(1, loop);
        var session = rig.MakeSession(1, loop, measure);
        var started = new List<Guid>();
        rig.Engine.StepStarted += (s, e) => started.Add(e.DomainStepId);

        rig.Run(session);

        // All three iterations go out as one MeasSk command.
        Assert.Single(rig.Sent, c => c.StartsWith("MeasSk"));
        Assert.Equal(new[] { "ShakeSk off", "ShakeSk off" }, rig.Sent.Where(c => c.StartsWith("ShakeSk")));
        // StepStarted fires once for the loop and once for the measurement, not once per
        // iteration.
        Assert.Equal(new[] { loop.Id, measure.Id }, started);
        // Twelve results: 3 iterations × 4 wells.
        Assert.Equal(12, session.Results.Count);
        // The third argument of Expected is the iteration, so well (1, 0) in iteration 2 must
        // match Expected(1, 0, 2).
        Assert.Equal(Expected(1, 0, 2), session.Results.Single(r => r.Iteration == 2 && r.Well.WellLocationX == 1 && r.Well.WellLocationY == 0).MeasurementValue);
    }

    [Fact]
    public void Steps_run_in_order_number_and_an_area_measures_only_its_wells_and_waits_out_its_duration()
    {
        using var rig = new EngineRig();
        var last = Measurement(3);
        var first = Measurement(1);
        var session = rig.MakeSession(2, last, first);
        // An area with order number 2 that covers only well (1, 0), so it runs between the steps
        // ordered 1 and 3.
        var area = Area(session, 2, (1, 0));
        area.Duration = TimeSpan.FromMilliseconds(400);
        var inArea = Measurement(1, area);
        session.Protocol.ProtocolSteps.Add(inArea);
        var wait = Next<DurationWaitEventArgs>(h => rig.Engine.DurationWait += h);
        var clock = Stopwatch.StartNew();

        rig.Run(session);

        // The area's 400 ms duration is waited out once per plate, and with two plates that makes
        // at least 800 ms.
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(800));
        Assert.Equal(area.Id, Wait(wait).DomainStepId);
        // The third token of a MeasSk command is the id of the measured step.
        var order = rig.Sent.Where(c => c.StartsWith("MeasSk")).Select(c => Guid.Parse(c.Split(' ')[2])).ToList();
        // The same first, area, last order runs once on each of the two plates.
        Assert.Equal(new[] { first.Id, inArea.Id, last.Id, first.Id, inArea.Id, last.Id }, order);
        var areaResults = session.Results.Where(r => r.ProtocolStep == inArea).ToList();
        // Two results: one well × two plates.
        Assert.Equal(2, areaResults.Count);
        Assert.All(areaResults, r => Assert.Equal((1, 0), (r.Well.WellLocationX, r.Well.WellLocationY)));
        // Eight results for the last step: 4 wells × 2 plates.
        Assert.Equal(8, session.Results.Count(r => r.ProtocolStep == last));
    }

    [Fact]
    public void A_well_loop_runs_its_body_once_per_well()
    {
        using var rig = new EngineRig();
        var wellLoop = new ProtocolStep { Type = StepType.WellLoop, OrderNumber = 1 };
        var session = rig.MakeSession(1, wellLoop, Measurement(1, wellLoop));
        var iterations = new List<int>();
        // The handler locks the list because the SpinUntil below reads it while iterations may
        // still be arriving.
        rig.Engine.CurrentLoopIteration += (s, e) => { lock (iterations) iterations.Add(e.WellLoopIteration); };

        rig.Run(session);

        Assert.Equal(4, rig.Sent.Count(c => c.StartsWith("MeasSk")));
        // Four commands, one per well, and none of them contains a ';'.
        Assert.All(rig.Sent.Where(c => c.StartsWith("MeasSk")), c => Assert.DoesNotContain(";", c));
        Assert.Equal(4, session.Results.Count);
        Assert.Equal(4, session.Results.Select(r => (r.Well.WellLocationX, r.Well.WellLocationY)).Distinct().Count());
        // Iteration events may still arrive after Run returns, so the test spins until all four
        // are in or EngineRig.Timeout passes.
        Assert.True(SpinWait.SpinUntil(() => { lock (iterations) return iterations.Count == 4; }, EngineRig.Timeout));
        // The list is sorted first because only the set of iteration numbers is checked, not the
        // order they arrived in.
        Assert.Equal(new[] { 0, 1, 2, 3 }, iterations.OrderBy(i => i));
        Assert.Equal(4, rig.RunLog.Count(l => l.Type == MessageType.WellLoopIterationStart));
    }
}
