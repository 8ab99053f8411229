/*
 * Joins one engine to a fresh SimulatedInstrument with its mapper, reply processing, a
 * CommandExecutor and a simulated protocol runner, and gives the tests their shared helpers:
 * waiting for events, connecting, building and running sessions, reading a saved archive and
 * building steps. Commands reported through the instrument's SentCommand event and run-log lines
 * are recorded under locks and read back as copies, since they may arrive while a test reads them.
 * User actions are answered on their own with AcceptUserActions. Each rig works in its own
 * temporary folder, deleted on Dispose after the engine.
 */
using System.IO.Compression;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Platform.SimulatedInstrument;
using Xunit;

/// <summary>
/// The engine joined to the simulated instrument as the example joins them, with the events the
/// tests look at recorded.
/// </summary>
public sealed class EngineRig : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly List<string> _sent = new List<string>();
    private readonly List<IRunLogData> _runLog = new List<IRunLogData>();

    public EngineRig(ApplicationVersion version = ApplicationVersion.RE)
    {
        // The Instrument property initialiser runs before the constructor body, so the mapper and
        // the engine get the same instance.
        Mapper = new SimulatedCommandMapper(Instrument);
        Replies = new ResultProcessing(Mapper);
        Engine = new ExecutionEngine(Instrument, Mapper, new CommandExecutor(), Replies,
            new SimulatedProtocolRunner(), new DomainTypeCatalog(), version);
        Instrument.SentCommand += (s, e) => { lock (_sent) _sent.Add(e.Message); };
        Engine.RunLogEvent += (s, e) => { lock (_runLog) _runLog.Add(e.RunLogData); };
        Engine.UserAction += (s, e) =>
        {
            var answer = (UserActionPackage)e.UserActionPackage;
            answer.Accepted = AcceptUserActions;
            // The same package comes back, so UserInteractionStep.HandleUserAction finds its own
            // Id and accepts when AcceptUserActions is true; it runs on a separate task, so the
            // UserAction handler returns first.
            Task.Run(() => Engine.HandleUserAction(answer));
        };
    }

    public SimulatedInstrument Instrument { get; } = new SimulatedInstrument();

    public SimulatedCommandMapper Mapper { get; }

    /// <summary>
    /// The engine's reply processing, where a test can hand in a reply as the instrument would.
    /// </summary>
    public ResultProcessing Replies { get; }

    public ExecutionEngine Engine { get; }

    public bool AcceptUserActions { get; set; } = true;

    public string Folder { get; } = Directory.CreateTempSubdirectory("engine-test").FullName;

    public List<string> Sent
    {
        // A copy taken under the lock, so a test can enumerate it while commands keep arriving.
        get { lock (_sent) return _sent.ToList(); }
    }

    public List<IRunLogData> RunLog
    {
        get { lock (_runLog) return _runLog.ToList(); }
    }

    /// <summary>
    /// A task that completes with the event's next arguments.
    /// </summary>
    public static Task<T> Next<T>(Action<EventHandler<T>> subscribe)
    {
        // RunContinuationsAsynchronously keeps code waiting on the task off the thread that raised
        // the event; TrySetResult keeps only the first raise, though the handler stays subscribed.
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((s, e) => next.TrySetResult(e));
        return next.Task;
    }

    public static T Wait<T>(Task<T> task)
    {
        // Blocks for at most Timeout (15 s), then fails with a message instead of hanging.
        Assert.True(task.Wait(Timeout), "the event did not come");
        return task.Result;
    }

    public void Connect()
    {
        var done = Next<HandshakeDoneEventArgs>(h => Engine.HandshakeDone += h);
        Assert.True(Engine.InitializeConnection());
        // Connect fails the test unless the handshake reports success.
        Assert.True(Wait(done).Success);
    }

    /// <summary>
    /// A session over plates of four wells each ((0,0), (0,1), (1,0), (1,1)), saved in this rig's folder.
    /// </summary>
    public Session MakeSession(int plates, params ProtocolStep[] steps)
    {
        var layout = new PlateLayout();
        for (var number = 0; number < plates; number++)
        {
            var plate = new Plate { Name = "Plate " + (number + 1), PlateNumber = number };
            for (var x = 0; x < 2; x++)
                for (var y = 0; y < 2; y++)
                    plate.Wells.Add(new Well { WellLocationX = x, WellLocationY = y });
            layout.Plates.Add(plate);
        }
        var session = new Session { PlateLayout = layout, Protocol = new Protocol(), User = "tester", ExecutedBy = "tester" };
        foreach (var step in steps)
            session.Protocol.ProtocolSteps.Add(step);
        // The session is saved under this rig's folder; ReadArchive reads it back through
        // GetLoadedPath.
        session.SetLoadedPath(Path.Combine(Folder, "session.zip"));
        return session;
    }

    /// <summary>
    /// Connects, runs the session and waits for it to be executed.
    /// </summary>
    public SessionExecutedEventArgs Run(Session session)
    {
        Connect();
        var executed = Next<SessionExecutedEventArgs>(h => Engine.SessionExecuted += h);
        Assert.True(Engine.ExecuteSession(session, false));
        return Wait(executed);
    }

    public static Dictionary<string, byte[]> ReadArchive(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return zip.Entries.ToDictionary(e => e.Name, e =>
        {
            using var stream = e.Open();
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        });
    }

    public static ProtocolStep Measurement(int order, ProtocolStep parent = null) =>
        new ProtocolStep { Type = StepType.Absorbance, OrderNumber = order, ParentStep = parent };

    /// <summary>
    /// The value tests expect for a well and iteration: well (1,0) in iteration 2 gives 1 + 1 + 0.1
    /// + 2 = 4.1.
    /// </summary>
    public static double Expected(int x, int y, int iteration) => x + 1 + (y + 1) / 10.0 + iteration;

    public static AreaStep Area(Session session, int order, params (int X, int Y)[] wells)
    {
        // The same coordinates are added once per plate, so two plates and three wells give six
        // locations; the area is also appended to the protocol.
        var area = new AreaStep { OrderNumber = order };
        foreach (var plate in session.PlateLayout.Plates)
            foreach (var well in wells)
                area.WellLocations.Add(new WellLocation { Plate = plate, Coordinate = new Point2D(well.X, well.Y) });
        session.Protocol.ProtocolSteps.Add(area);
        return area;
    }

    public void Dispose()
    {
        // The engine is disposed before the folder, and the saved session archive with it, is
        // deleted.
        Engine.Dispose();
        Directory.Delete(Folder, true);
    }
}
