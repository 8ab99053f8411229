/*
 * Runs whole sessions and checks what the engine leaves behind: results, events, log entries,
 * state flags and the saved zip archive. ReadArchive maps each entry name in the archive to its
 * bytes. Header.xml is deserialized as a SessionContainer, and its SHA-256 hashes are compared
 * with the other entries. Further tests cover a plate change through a user prompt, a rejected
 * prompt, the DDE audit trail and saving when the session's folder has disappeared. Next
 * subscribes to an event before the run so its first raise is caught, and Wait then blocks until
 * it arrives.
 */
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.SimulatedInstrument;
using Xunit;
using static EngineRig;

public class SessionRunTests
{
    [Fact]
    public void A_run_measures_every_well_and_saves_the_archive_with_its_hashes()
    {
        using var rig = new EngineRig();
        var step = Measurement(1);
        var session = rig.MakeSession(1, step);
        var started = new List<Guid>();
        var ended = new List<Guid>();
        rig.Engine.StepStarted += (s, e) => started.Add(e.DomainStepId);
        rig.Engine.StepEnded += (s, e) => ended.Add(e.DomainStepId);
        // The subscription is made before the run, so the event cannot be missed.
        var sessionStarted = Next<SessionStartedEventArgs>(h => rig.Engine.SessionStarted += h);

        Assert.True(rig.Run(session).Success);

        Wait(sessionStarted);
        Assert.Equal(new[] { step.Id }, started);
        Assert.Equal(new[] { step.Id }, ended);
        Assert.Equal(4, session.Results.Count);
        // In a single-step run every result belongs to iteration 0.
        Assert.All(session.Results, r => Assert.Equal(Expected(r.Well.WellLocationX, r.Well.WellLocationY, 0), r.MeasurementValue));
        // Result indexes run from 0 in the order the results were recorded.
        Assert.Equal(new ulong[] { 0, 1, 2, 3 }, session.Results.Select(r => r.ResultIndex));
        Assert.Contains(rig.RunLog, l => l.Type == MessageType.ExecutionStart);
        Assert.Contains(rig.RunLog, l => l.Type == MessageType.ExecutionEnd);
        // The run log and the session's ExecutionLogs hold the same number of entries.
        Assert.Equal(rig.RunLog.Count, session.ExecutionLogs.Count);
        // State is a set of flags: Session.xml below stores it as "Executing Finished", so HasFlag
        // is used instead of an equality check.
        Assert.True(session.State.HasFlag(SessionState.Finished));

        var path = session.GetLoadedPath();
        var files = ReadArchive(path);
        // The standard edition writes exactly these four entries, with no audit trail.
        Assert.Equal(new[] { "Execution.log", "Header.xml", "Measurements.data", "Session.xml" }, files.Keys.OrderBy(k => k));
        var header = (SessionContainer)new XmlSerializer(typeof(SessionContainer)).Deserialize(new MemoryStream(files["Header.xml"]));
        // The header stores the SHA-256 of each other entry, which ties the archive's contents to
        // its header.
        Assert.Equal(SHA256.HashData(files["Session.xml"]), header.SessionHash);
        Assert.Equal(SHA256.HashData(files["Measurements.data"]), header.MeasurementHash);
        Assert.Equal(SHA256.HashData(files["Execution.log"]), header.LogHash);
        // Plates and steps are stored as index-to-id maps, and the only plate and the only step
        // both get index 0.
        Assert.Equal(session.PlateLayout.Plates[0].Id, header.PlateIndexes.Single(p => p.Index == 0).Id);
        Assert.Equal(step.Id, header.StepIndexes.Single(p => p.Index == 0).Id);
        // Records are separated by CRLF, and empty entries are dropped so the trailing separator
        // is not counted.
        var measurements = Encoding.UTF8.GetString(files["Measurements.data"]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, measurements.Length);
        // The fourth record's leading fields are fixed literally.
        Assert.StartsWith("3,0,0,1,1,0,2.2,", measurements[3]);
        var log = Encoding.UTF8.GetString(files["Execution.log"]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(session.ExecutionLogs.Count, log.Length);
        Assert.Contains("<State>Executing Finished</State>", Encoding.UTF8.GetString(files["Session.xml"]));
        // The session's Crc32 is the CRC-32 of the whole archive file on disk.
        Assert.Equal(Crc32.HashToUInt32(File.ReadAllBytes(path)), session.Crc32);
        // The temporary folder is gone once the archive is saved.
        Assert.False(Directory.Exists(header.TempFolder));
        // Backslashes are swapped for the local separator so the check works on any platform.
        Assert.Contains(Path.Combine("ExecutionTempFiles", "RE"), header.TempFolder.Replace('\\', Path.DirectorySeparatorChar));
    }

    [Fact]
    public void Each_further_plate_is_changed_through_a_user_prompt_and_measured_again()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(2, Measurement(1));
        var prompt = Next<UserActionEventArgs>(h => rig.Engine.UserAction += h);
        var current = new TaskCompletionSource<Guid>();
        // The id is captured inside the prompt, while the engine is waiting. The
        // TaskCompletionSource carries any exception to the test thread instead of leaving it in
        // the engine's handler.
        rig.Engine.UserAction += (s, e) =>
        {
            try { current.TrySetResult(rig.Engine.GetCurrentStepId()); }
            catch (Exception x) { current.TrySetException(x); }
        };

        rig.Run(session);

        Assert.Equal("Change the plate: insert Plate 2, plate 2 of 2.", Wait(prompt).UserActionPackage.Message);
        // No step is current while the plate change is being prompted.
        Assert.Equal(Guid.Empty, Wait(current.Task));
        // Each of the two plates is inserted and then ejected.
        Assert.Equal(new[] { "PlateSk in", "PlateSk out", "PlateSk in", "PlateSk out" }, rig.Sent.Where(c => c.StartsWith("PlateSk")));
        Assert.Equal(8, session.Results.Count);
        // Each plate gets results for its own four wells.
        Assert.All(session.PlateLayout.Plates, p => Assert.Equal(4, session.Results.Count(r => p.Wells.Contains(r.Well))));
        Assert.Contains(rig.RunLog, l => l.Type == MessageType.UserAction);
    }

    [Fact]
    public void A_rejected_user_action_aborts_the_run_as_an_error()
    {
        using var rig = new EngineRig { AcceptUserActions = false };
        var session = rig.MakeSession(2, Measurement(1));
        // The test connects first and calls ExecuteSession directly, then follows the abort
        // through its events.
        rig.Connect();
        var aborted = Next<SessionAbortedEventArgs>(h => rig.Engine.SessionAborted += h);
        var abortDone = Next<SessionAbortedEventArgs>(h => rig.Engine.AbortFromInstrument += h);

        rig.Engine.ExecuteSession(session, false);

        Wait(aborted);
        Wait(abortDone);
        Assert.True(session.State.HasFlag(SessionState.Aborted));
        // The first plate's four results are kept even though the run stops at the prompt for the
        // second plate.
        Assert.Equal(4, session.Results.Count);
    }

    [Fact]
    public void The_regulated_edition_writes_the_audit_trail_into_the_archive()
    {
        using var rig = new EngineRig(ApplicationVersion.DDE);
        var step = Measurement(7);
        var session = rig.MakeSession(1, step);

        rig.Run(session);

        var files = ReadArchive(session.GetLoadedPath());
        var header = (SessionContainer)new XmlSerializer(typeof(SessionContainer)).Deserialize(new MemoryStream(files["Header.xml"]));
        // This edition adds AuditTrail.xml to the archive, and its hash is in the header.
        Assert.Equal(SHA256.HashData(files["AuditTrail.xml"]), header.AuditTrailHash);
        Assert.Contains(Path.Combine("ExecutionTempFiles", "DDE"), header.TempFolder.Replace('\\', Path.DirectorySeparatorChar));
        var trail = session.GetAuditTrail();
        Assert.Equal(new[] { AuditTrailActionType.ExecuteSession, AuditTrailActionType.FinishExecuteSession }, trail.Select(a => a.ActionType));
        // The start entry shows "-" for the step, and the end entry below shows the step's order
        // number, 7.
        Assert.StartsWith($"Run =  {session.Id}, Plate = Plate 1, Step = - started by operator on ", trail[0].Comment);
        Assert.StartsWith($"Run  = {session.Id}, Plate = Plate 1, Step = 7 ended on ", trail[1].Comment);
        // The end comment contains no leftover placeholder braces.
        Assert.DoesNotContain("{", trail[1].Comment);
        Assert.Contains("ended on", Encoding.UTF8.GetString(files["AuditTrail.xml"]));
    }

    [Fact]
    public void An_archive_whose_folder_is_gone_goes_to_the_recovery_folder()
    {
        using var rig = new EngineRig();
        var session = rig.MakeSession(1, Measurement(1));
        var lostFolder = Path.Combine(rig.Folder, "lost");
        Directory.CreateDirectory(lostFolder);
        // The archive is pointed at a folder that the StepStarted handler below deletes, so the
        // folder is missing by the time the archive is saved.
        session.SetLoadedPath(Path.Combine(lostFolder, session.Id + ".zip"));
        rig.Engine.StepStarted += (s, e) => Directory.Delete(lostFolder, true);
        var error = Next<ExecutionErrorEventArgs>(h => rig.Engine.ExecutionError += h);

        rig.Run(session);

        Assert.Equal("Error while creating data directory: The folder is no longer available", Wait(error).ErrorMessage);
        var recovered = session.GetLoadedPath();
        // The archive lands in the recovery folder, with the measurements still in it.
        Assert.Contains(Path.Combine("ExecutionRecoveredFiles", "RE"), recovered.Replace('\\', Path.DirectorySeparatorChar));
        Assert.Contains("Measurements.data", ReadArchive(recovered).Keys);
        File.Delete(recovered);
    }
}
