/*
 * Covers the connection side of the engine: the handshake, instrument procedures, closing and
 * disconnecting with and without a run, the post-handshake model update, status and pass-through
 * calls, and how ResultProcessing turns raw replies into responses. Most tests go through
 * EngineRig and read its Sent list, the commands the simulated instrument reports in the order
 * they arrived. The last test builds a mapper and ResultProcessing without an engine and watches
 * NewResponse directly.
 */
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Platform.SimulatedInstrument;
using Xunit;
using static EngineRig;

public class ConnectionTests
{
    /// <summary>
    /// The smallest IInstrumentProcedure, carrying only the name ExecuteInstrumentProcedure looks
    /// up.
    /// </summary>
    private sealed class NamedProcedure : IInstrumentProcedure
    {
        public string Procedure { get; set; }
    }

    [Fact]
    public void Connecting_runs_the_handshake_and_a_second_call_sends_nothing()
    {
        using var rig = new EngineRig();

        rig.Connect();

        Assert.True(rig.Engine.IsConnected());
        Assert.True(rig.Engine.TakingCommands());
        // The handshake is ConSk followed by VerSk.
        Assert.Equal(new[] { "ConSk", "VerSk" }, rig.Sent);
        // A second InitializeConnection on a live connection returns true but sends nothing, as
        // the count still being two shows.
        Assert.True(rig.Engine.InitializeConnection());
        Assert.Equal(2, rig.Sent.Count);
    }

    [Fact]
    public void Instrument_procedures_run_only_when_the_instrument_takes_commands_and_the_mapper_knows_them()
    {
        using var rig = new EngineRig();
        var refused = Next<InstrumentProcedureEventArgs>(h => rig.Engine.InstrumentProcedure += h);

        // Before Connect the instrument takes no commands, so the call returns false and the
        // refusal still arrives through InstrumentProcedure, marked as an error.
        Assert.False(rig.Engine.ExecuteInstrumentProcedure(new NamedProcedure { Procedure = "Prime" }));
        var notTaking = Wait(refused);
        Assert.True(notTaking.HasError);
        Assert.StartsWith("Error during establishment of instrument connection.", notTaking.Message);

        rig.Connect();
        var done = Next<InstrumentProcedureEventArgs>(h => rig.Engine.InstrumentProcedure += h);
        Assert.True(rig.Engine.ExecuteInstrumentProcedure(new NamedProcedure { Procedure = "Prime" }));
        var primed = Wait(done);
        Assert.Equal("Prime", primed.Procedure);
        Assert.False(primed.HasError);
        // An unknown name is refused without sending, so the only ProcSk is the one from "Prime".
        Assert.False(rig.Engine.ExecuteInstrumentProcedure(new NamedProcedure { Procedure = "Unknown" }));
        Assert.Equal(1, rig.Sent.Count(c => c.StartsWith("ProcSk")));
    }

    [Fact]
    public void Closing_is_refused_during_a_run_and_disconnecting_waits_for_the_exit_reply()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(1, Measurement(1));
        bool? closedDuringRun = null;
        // CloseConnection is tried from inside StepStarted, while the run is going; the result is
        // kept for the assert after the run.
        rig.Engine.StepStarted += (s, e) => closedDuringRun = rig.Engine.CloseConnection();
        rig.Run(session);
        Assert.False(closedDuringRun);
        // SessionExecuted comes before the runner lets go of its last step.
        Assert.True(SpinWait.SpinUntil(() => !rig.Engine.Executing(), EngineRig.Timeout));

        // The test sends EakSk itself; everything from it onward must be EakSk then ExitSk, so
        // Disconnect sent ExitSk and waited for its reply.
        rig.Engine.SendEak();
        rig.Engine.Disconnect();

        Assert.False(rig.Engine.TakingCommands());
        Assert.False(rig.Engine.IsConnected());
        Assert.Equal(new[] { "EakSk", "ExitSk" }, rig.Sent.SkipWhile(c => c != "EakSk"));
        // AppShutDown's commands come asynchronously, so the test polls until the last two sent
        // are "PlateSk out" then ExitSk.
        rig.Engine.AppShutDown();
        Assert.True(SpinWait.SpinUntil(() => rig.Sent.TakeLast(2).SequenceEqual(new[] { "PlateSk out", "ExitSk" }), EngineRig.Timeout));
    }

    [Fact]
    public void Disconnecting_during_a_run_does_not_wait_for_an_exit_reply()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(1, Measurement(1));
        rig.Connect();
        // Silent means no reply will ever come; a Disconnect that waited for one would block,
        // which the timed Task.Run turns into a failure instead of a hang.
        rig.Instrument.Silent = true;
        Assert.True(rig.Engine.ExecuteSession(session, false));

        Assert.True(Task.Run(rig.Engine.Disconnect).Wait(EngineRig.Timeout));
        Assert.False(rig.Engine.IsConnected());
        Assert.DoesNotContain("ExitSk", rig.Sent);
    }

    [Fact]
    public void The_post_handshake_update_runs_only_for_the_instruments_own_model()
    {
        using var rig = new EngineRig();
        rig.Connect();
        var updated = Next<InstrumentDomainModelUpdatedEventArgs>(h => rig.Engine.InstrumentDomainModelUpdatedEvent += h);
        // Only the instrument whose serial number matches the simulated one counts as the
        // instrument's own.
        var other = new Instrument { SerialNumber = "OTHER", Model = "Other reader" };
        var own = new Instrument { SerialNumber = rig.Instrument.SerialNumber, Model = "Reader X" };

        rig.Engine.PostHandshakeModelUpdate(other);
        rig.Engine.PostHandshakeModelUpdate(own);
        rig.Engine.InstrumentDomainModelUpdated(own);

        // The space in the model name is sent as an underscore, so "Reader X" becomes the ParamSk
        // argument "Reader_X".
        Assert.True(SpinWait.SpinUntil(() => rig.Sent.Contains("ParamSk Reader_X"), EngineRig.Timeout));
        // A single ParamSk shows the other instrument started no update.
        Assert.Single(rig.Sent, c => c.StartsWith("ParamSk"));
        Assert.Same(own, Wait(updated).Instrument);
        Assert.Equal("Reader X", rig.Engine.GetInstrument().Model);
    }

    [Fact]
    public void Status_and_pass_through_calls_reach_the_instrument()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(1, Measurement(1));
        var step = session.Protocol.ProtocolSteps[0];
        var during = new List<(bool Executing, Guid StepId)>();
        // Recorded inside StepStarted, so these are the values seen while the step runs.
        rig.Engine.StepStarted += (s, e) => during.Add((rig.Engine.Executing(), rig.Engine.GetCurrentStepId()));
        rig.Engine.SetGenerateCommunicationsLog(true);

        rig.Run(session);

        Assert.Equal(new[] { (true, step.Id) }, during);
        // Executing turns false only after SessionExecuted, hence the polling before the current
        // step id is expected to be Guid.Empty.
        Assert.True(SpinWait.SpinUntil(() => !rig.Engine.Executing(), EngineRig.Timeout));
        Assert.Equal(Guid.Empty, rig.Engine.GetCurrentStepId());
        Assert.Equal(rig.Instrument.SerialNumber, rig.Engine.GetInstrument().SerialNumber);
        Assert.Same(rig.Instrument, rig.Engine.GetActualInstrument());
        Assert.Single(rig.Engine.GetDispenserParameters());
        Assert.True(rig.Engine.HasSpecialShutdown());
        Assert.True(rig.Engine.HasPauseExecution());
        Assert.Equal(Tuple.Create(false, BeamType.None), rig.Engine.GetBeamType());
        rig.Engine.WriteInstrumentLog("note");
        // ExecuteImmediately sends the command directly; it must be the last command sent.
        rig.Engine.ExecuteImmediately(new SimulatedCommand(rig.Instrument, CommandType.EakSk, "EakSk", EngineRig.Timeout));
        Assert.Equal("EakSk", rig.Sent.Last());
        rig.Engine.Dispose();
        var log = rig.Instrument.Log;
        // In the log, "->" marks a sent command, "<-" a reply, "##" a WriteInstrumentLog note and
        // ">>" an engine call; the MeasSk line may end at the command or go on with its arguments.
        Assert.Contains(log, l => l.EndsWith("-> MeasSk", StringComparison.Ordinal) || l.Contains(" -> MeasSk "));
        Assert.Contains(log, l => l.Contains(" <- END MeasSk OK 0"));
        Assert.Contains(log, l => l.EndsWith("## note"));
        Assert.Contains(log, l => l.EndsWith(">> ExecutionEngine.Dispose()"));
    }

    [Fact]
    public void Raw_replies_are_parsed_by_the_mapper_and_raised_in_order_and_empty_ones_skipped()
    {
        var mapper = new SimulatedCommandMapper(new SimulatedInstrument());
        var processing = new ResultProcessing(mapper);
        var raised = new List<IResponse>();
        // Three raises are expected from four inputs: the two-line reply gives two, the ConSk line
        // one, and the empty and malformed strings none.
        var three = new CountdownEvent(3);
        Thread worker = null;
        // Keeps the raising thread so the test can check after Stop that it has ended.
        processing.NewResponse += (s, e) => { worker = Thread.CurrentThread; raised.Add(e.Response); three.Signal(); };

        processing.AddResponse("EXE MeasSk\nEND MeasSk WRN 12");
        processing.AddResponse("");
        processing.AddResponse("malformed");
        processing.AddResponse("END ConSk OK 0");

        Assert.True(three.Wait(EngineRig.Timeout));
        Assert.Equal(new[] { CommandType.MeasSk, CommandType.MeasSk, CommandType.ConSk }, raised.Select(r => r.CommandType));
        Assert.True(raised[0].IsExecuting);
        // "END MeasSk WRN 12" parses as completed, a warning, with status code 12.
        Assert.True(raised[1].IsCompleted && raised[1].IsWarning && raised[1].CompletionStatusCode == 12);
        processing.Stop();
        Assert.True(SpinWait.SpinUntil(() => !worker.IsAlive, EngineRig.Timeout));
    }
}
