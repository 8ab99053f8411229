// Joins the execution engine to the simulated instrument and runs a session of two plates:
// a measurement, a kinetic loop and an area step on each plate.
using System.IO.Compression;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Platform.SimulatedInstrument;

var instrument = new SimulatedInstrument();
var mapper = new SimulatedCommandMapper(instrument);
using var engine = new ExecutionEngine(instrument, mapper, new CommandExecutor(), new ResultProcessing(mapper),
    new SimulatedProtocolRunner(), new DomainTypeCatalog(), ApplicationVersion.RE);

// Subscribed before InitializeConnection, so a HandshakeDone raised during that call still sets
// the handle.
var handshakeDone = new ManualResetEventSlim();
engine.HandshakeDone += (s, e) => handshakeDone.Set();
engine.InitializeConnection();
// The handshake must arrive within ten seconds, and the engine must then be taking commands. If
// either check fails, the program ends with exit code 1.
if (!handshakeDone.Wait(TimeSpan.FromSeconds(10)) || !engine.TakingCommands())
{
    Console.WriteLine("The instrument did not answer the handshake.");
    return 1;
}

var layout = new PlateLayout();
// Two plates of three columns by two rows give twelve wells in all. Plate names count from 1,
// while PlateNumber counts from 0.
for (var number = 0; number < 2; number++)
{
    var plate = new Plate { Name = "Plate " + (number + 1), PlateNumber = number };
    for (var x = 0; x < 3; x++)
        for (var y = 0; y < 2; y++)
            plate.Wells.Add(new Well { WellLocationX = x, WellLocationY = y });
    layout.Plates.Add(plate);
}
var protocol = new Protocol();
// OrderNumber orders sibling steps. At the top level, absorbance is 1 and this loop is 2, while
// the fluorescence step inside the loop starts again at 1.
var kinetic = new KineticLoopStep { OrderNumber = 2, LoopCount = 3, IterationInterval = TimeSpan.FromMilliseconds(200) };
var area = new AreaStep { OrderNumber = 3 };
foreach (var plate in layout.Plates)
    area.WellLocations.Add(new WellLocation { Plate = plate, Coordinate = new Point2D(1, 1) });
protocol.ProtocolSteps.Add(new ProtocolStep { Type = StepType.Absorbance, OrderNumber = 1 });
protocol.ProtocolSteps.Add(kinetic);
protocol.ProtocolSteps.Add(new ProtocolStep { Type = StepType.Fluorescence, ParentStep = kinetic, OrderNumber = 1 });
protocol.ProtocolSteps.Add(area);
protocol.ProtocolSteps.Add(new ProtocolStep { Type = StepType.Luminescence, ParentStep = area, OrderNumber = 1 });

var session = new Session { PlateLayout = layout, Protocol = protocol, User = "example", ExecutedBy = "example" };
var archive = Path.Combine(Path.GetTempPath(), "example-session.zip");
session.SetLoadedPath(archive);

// Every prompt is accepted. The cast throws for any package that is not a UserActionPackage, and
// Task.Run lets the handler return before HandleUserAction runs.
engine.UserAction += (s, e) =>
{
    Console.WriteLine("Prompt: " + e.UserActionPackage.Message);
    var answer = (UserActionPackage)e.UserActionPackage;
    answer.Accepted = true;
    Task.Run(() => engine.HandleUserAction(answer));
};
engine.RunLogEvent += (s, e) => Console.WriteLine($"Log: {e.RunLogData.Type} {e.RunLogData.Message}");
var executed = new ManualResetEventSlim();
engine.SessionExecuted += (s, e) => executed.Set();
engine.ExecuteSession(session, false);
if (!executed.Wait(TimeSpan.FromSeconds(30)))
{
    Console.WriteLine("The session did not finish.");
    return 1;
}

foreach (var result in session.Results.OrderBy(r => r.ResultIndex))
{
    // Well defines no equality of its own, so Contains compares references. Each result must
    // therefore point at a Well object of this layout, or First throws.
    var plate = layout.Plates.First(p => p.Wells.Contains(result.Well));
    Console.WriteLine($"{plate.Name} {result.ProtocolStep.Type,-12} well ({result.Well.WellLocationX},{result.Well.WellLocationY}) iteration {result.Iteration}: {result.MeasurementValue}");
}
Console.WriteLine($"State: {session.State}, {session.ExecutionLogs.Count} log entries");
// Opens the zip at the path that was passed to SetLoadedPath.
using (var zip = ZipFile.OpenRead(archive))
{
    Console.WriteLine("Archive " + archive + ":");
    foreach (var entry in zip.Entries)
        Console.WriteLine($"  {entry.Name} ({entry.Length} bytes)");
}
engine.Disconnect();
Console.WriteLine("Connected: " + engine.IsConnected());
return 0;
