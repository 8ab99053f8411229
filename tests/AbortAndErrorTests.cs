/*
 * Exercises the ways a run can end early or go wrong, and how the engine reports each one: a
 * handshake that gets no answer, an operator abort, an EAK reply handed in by the test, warning
 * and error replies, communication errors, the instrument leaving remote mode, and a pause. Each
 * test builds its own EngineRig. Most tests subscribe with Next before they act, so an event
 * raised at once can't slip by, and then block on Wait, which fails the test after
 * EngineRig.Timeout. StartLongRun returns only after the first StepStarted, so an abort or error
 * sent after it lands in the middle of a run.
 */
using System.Text;
using Brimerel.MIP.Platform.Domain;
using Xunit;
using static EngineRig;

public class AbortAndErrorTests
{
    /// <summary>
    /// Starts a session whose kinetic loop keeps the instrument busy for seconds, and waits until
    /// its measurement has started.
    /// </summary>
    private static Session StartLongRun(EngineRig rig)
    {
        // A loop of 100 iterations 100 ms apart keeps the instrument busy for about ten seconds,
        // long enough to act mid-run; with four wells a full run would give 400 results, which is
        // why the abort test expects fewer.
        var loop = new KineticLoopStep { OrderNumber = 1, LoopCount = 100, IterationInterval = TimeSpan.FromMilliseconds(100) };
        var session = rig.MakeSession(1, loop, Measurement(1, loop));
        rig.Connect();
        // Subscribed before ExecuteSession so the first StepStarted can't be raised before anyone
        // listens.
        var started = Next<StepStartedEventArgs>(h => rig.Engine.StepStarted += h);
        rig.Engine.ExecuteSession(session, false);
        Wait(started);
        return session;
    }

    [Fact]
    public void A_handshake_command_without_answer_times_out()
    {
        using var rig = new EngineRig();
        // With a 200 ms command timeout and a silent instrument, the handshake ends by timeout
        // quickly instead of waiting for a reply that never comes.
        rig.Mapper.CommandTimeout = TimeSpan.FromMilliseconds(200);
        rig.Instrument.Silent = true;
        var done = Next<HandshakeDoneEventArgs>(h => rig.Engine.HandshakeDone += h);

        // InitializeConnection still returns true here; the failed outcome is reported only
        // through HandshakeDone.
        Assert.True(rig.Engine.InitializeConnection());

        var handshake = Wait(done);
        Assert.True(handshake.TimeOut);
        Assert.False(handshake.Success);
        // After a timed-out handshake the engine takes no commands.
        Assert.False(rig.Engine.TakingCommands());
    }

    [Fact]
    public void An_abort_stops_the_run_saves_it_as_aborted_and_ends_with_the_instruments_EAK()
    {
        // The only test in this class that builds the rig with ApplicationVersion.DDE instead of
        // the default RE.
        using var rig = new EngineRig(ApplicationVersion.DDE);
        var aborted = Next<SessionAbortedEventArgs>(h => rig.Engine.SessionAborted += h);
        // AbortFromInstrument carries the instrument's reply to the abort in its Reponse; the test
        // expects that reply to be for EakSk.
        var abortDone = Next<SessionAbortedEventArgs>(h => rig.Engine.AbortFromInstrument += h);
        var session = StartLongRun(rig);

        rig.Engine.Abort(AbortType.Abort);

        Wait(aborted);
        Assert.Equal(CommandType.EakSk, Wait(abortDone).Reponse.CommandType);
        Assert.False(rig.Engine.ProtocolRunner.IsRunning());
        Assert.True(session.State.HasFlag(SessionState.Aborted));
        Assert.True(session.Results.Count < 400);
        // The session is saved as a zip at its loaded path; ReadArchive maps each entry name to
        // its bytes, decoded here as UTF-8.
        var files = ReadArchive(session.GetLoadedPath());
        Assert.Contains("Aborted", Encoding.UTF8.GetString(files["Session.xml"]));
        Assert.Contains("was aborted by operator on", Encoding.UTF8.GetString(files["AuditTrail.xml"]));
        // EakSk and "PlateSk default" may reach the instrument after SessionAborted, so the sent
        // list is polled until both appear or the timeout runs out.
        Assert.True(SpinWait.SpinUntil(() => rig.Sent.Contains("EakSk") && rig.Sent.Contains("PlateSk default"), EngineRig.Timeout));
    }

    [Fact]
    public void An_EAK_reply_without_a_run_log_line_still_completes_the_abort()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(1, Measurement(1));
        rig.Connect();
        // Silent after the handshake, so nothing answers the abort; the test hands in the EakSk
        // reply itself through Replies.
        rig.Instrument.Silent = true;
        var abortDone = Next<SessionAbortedEventArgs>(h => rig.Engine.AbortFromInstrument += h);
        rig.Engine.ExecuteSession(session, false);

        rig.Engine.Abort(AbortType.Abort);
        // A bare END line with status OK 0 and no run-log line; the test expects this alone to
        // complete the abort.
        rig.Replies.AddResponse("END EakSk OK 0");

        Assert.Equal(CommandType.EakSk, Wait(abortDone).Reponse.CommandType);
        Assert.True(session.State.HasFlag(SessionState.Aborted));
    }

    [Fact]
    public void A_warning_reply_is_reported_logged_and_flagged_and_the_run_goes_on()
    {
        using var rig = new EngineRig();
        var step = Measurement(1);
        var session = rig.MakeSession(1, step);
        // The next measurement completes with a warning, code 12; SimulatedStep.HandleReply raises
        // ExecutionError for it and still returns true, so the run goes on.
        rig.Instrument.ReplyToNextMeasurement(Severity.Warning, 12);
        var error = Next<ExecutionErrorEventArgs>(h => rig.Engine.ExecutionError += h);

        rig.Run(session);

        var warning = Wait(error);
        Assert.True(warning.IsOnlyWarning);
        // The warning's code arrives as the error message text, "12".
        Assert.Equal("12", warning.ErrorMessage);
        Assert.Equal(step.Id, warning.DomainStepId);
        Assert.Contains(rig.RunLog, l => l.Type == MessageType.ExecutionError && l.Severity == Severity.Warning && l.Message == "12");
        Assert.True(session.HasExecutionErrorOrWarning);
        // Four results are the four wells of the one plate, so the warning lost no measurement.
        Assert.Equal(4, session.Results.Count);
    }

    [Fact]
    public void An_error_reply_is_refused_by_the_step_and_aborts_the_run()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(1, Measurement(1), Measurement(2));
        // Error code 105 on the first measurement: HandleReply reports it and returns false, and
        // the test expects that refusal to abort the run.
        rig.Instrument.ReplyToNextMeasurement(Severity.Error, 105);
        rig.Connect();
        var error = Next<ExecutionErrorEventArgs>(h => rig.Engine.ExecutionError += h);
        var aborted = Next<SessionAbortedEventArgs>(h => rig.Engine.SessionAborted += h);
        var abortDone = Next<SessionAbortedEventArgs>(h => rig.Engine.AbortFromInstrument += h);

        rig.Engine.ExecuteSession(session, false);

        Assert.False(Wait(error).IsOnlyWarning);
        Wait(aborted);
        Wait(abortDone);
        Assert.True(session.State.HasFlag(SessionState.Aborted));
        Assert.True(session.HasExecutionErrorOrWarning);
        // Only the first MeasSk reaches the instrument, so Measurement(2) never starts.
        Assert.Single(rig.Sent, c => c.StartsWith("MeasSk"));
    }

    [Fact]
    public void A_communication_error_is_reported_and_aborts_the_run_unless_it_is_an_acknowledge()
    {
        using var rig = new EngineRig();
        var reported = new List<CommunicationMessageType>();
        // Records every reported type in order, so the test can check the acknowledge was reported
        // too even though it did not abort.
        rig.Engine.CommunicationError += (s, e) => reported.Add(e.Type);
        var aborted = Next<SessionAbortedEventArgs>(h => rig.Engine.SessionAborted += h);
        var session = StartLongRun(rig);

        rig.Instrument.ReportCommunicationError(CommunicationMessageType.Acknowledge);
        // Checked between the two reports: right after an acknowledge the runner is still running.
        Assert.True(rig.Engine.ProtocolRunner.IsRunning());
        rig.Instrument.ReportCommunicationError(CommunicationMessageType.Error);

        Wait(aborted);
        Assert.Equal(new[] { CommunicationMessageType.Acknowledge, CommunicationMessageType.Error }, reported);
        Assert.True(session.State.HasFlag(SessionState.Aborted));
        // The lost-connection line is stored in the session log with Severity.Error kept as its
        // int value.
        Assert.Contains(session.ExecutionLogs, l => l.Message == "The connection to the instrument was lost." && l.Severity == (int)Severity.Error);
    }

    [Fact]
    public void The_instrument_leaving_remote_mode_on_its_own_ends_the_run()
    {
        using var rig = new EngineRig();
        var quit = Next<SessionAbortedEventArgs>(h => rig.Engine.QuitFromInstrument += h);
        var abortDone = Next<SessionAbortedEventArgs>(h => rig.Engine.AbortFromInstrument += h);
        var aborted = Next<SessionAbortedEventArgs>(h => rig.Engine.SessionAborted += h);
        var session = StartLongRun(rig);

        // The test expects the ExitSk reply through QuitFromInstrument, then both abort events,
        // with the instrument no longer taking commands.
        rig.Instrument.PressExitOnFrontPanel();

        Assert.Equal(CommandType.ExitSk, Wait(quit).Reponse.CommandType);
        Wait(abortDone);
        Wait(aborted);
        Assert.False(rig.Engine.TakingCommands());
        Assert.False(rig.Engine.ProtocolRunner.IsRunning());
        Assert.True(session.State.HasFlag(SessionState.Aborted));
    }

    [Fact]
    public void A_paused_run_holds_at_the_next_step_until_it_is_resumed()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(1, Measurement(1));
        rig.Connect();
        // The pause is seen only through the run log, as an ExecutionError line whose message
        // starts with "Execution paused".
        var paused = new TaskCompletionSource();
        rig.Engine.RunLogEvent += (s, e) =>
        {
            if (e.RunLogData.Type == MessageType.ExecutionError && e.RunLogData.Message.StartsWith("Execution paused"))
                paused.TrySetResult();
        };
        var executed = Next<SessionExecutedEventArgs>(h => rig.Engine.SessionExecuted += h);

        // Paused before the session starts: the run must hold without sending any MeasSk and not
        // finish within 300 ms.
        rig.Engine.PauseExecution(true);
        rig.Engine.ExecuteSession(session, false);

        Assert.True(paused.Task.Wait(EngineRig.Timeout));
        Assert.False(executed.Wait(300));
        Assert.DoesNotContain(rig.Sent, c => c.StartsWith("MeasSk"));
        // Resuming lets the held measurement run to all four results.
        rig.Engine.PauseExecution(false);
        Wait(executed);
        Assert.Equal(4, session.Results.Count);
    }
}
