// Stand-in for a microplate reader and its driver (a device): a simulated instrument that
// answers the command texts it is sent with reply texts on its own thread, as an instrument
// answers over its line. It measures by formula, keeps timers, and can be told to
// stay silent, to fail a measurement, to leave remote mode from its front panel, or to report
// a communication error.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.SimulatedInstrument
{
    public class SimulatedInstrument : IInstrument
    {
        private const string AbortCommand = "!EAK";
        private const string FrontPanelExitCommand = "!EXIT";

        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();
        private readonly Dictionary<uint, DateTime> _timers = new Dictionary<uint, DateTime>();
        private readonly List<string> _log = new List<string>();
        private CancellationTokenSource _abortSource = new CancellationTokenSource();
        private bool _communicationsLog;
        private string _nextMeasurementStatus;
        private int _nextMeasurementCode;

        public SimulatedInstrument(string serialNumber = "SIM-0001")
        {
            SerialNumber = serialNumber;
            Model = "Simulated reader";
            new Thread(Run) { IsBackground = true, Name = "Simulated instrument" }.Start();
        }

        public event EventHandler<HandshakeDoneEventArgs> HandshakeDone;
        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;
        public event EventHandler<StringCommandEventArgs> SentCommand;
        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;
        public event EventHandler<StringCommandEventArgs> NewResponse;

        public string SerialNumber { get; }

        public string Model { get; private set; }

        public bool TakingCommands { get; set; }

        public bool Connected { get; private set; }

        /// <summary>
        /// The simulated reader takes its plate out before it leaves remote mode at shutdown.
        /// </summary>
        public bool HasSpecialShutdown => true;

        /// <summary>
        /// While silent, the instrument answers nothing.
        /// </summary>
        public bool Silent { get; set; }

        public IReadOnlyList<string> Log
        {
            get
            {
                lock (_log)
                {
                    return _log.ToList();
                }
            }
        }

        public void WriteToLog(string direction, string message, string serialNumber)
        {
            lock (_log)
            {
                _log.Add(string.Format("{0} {1} {2}", serialNumber, direction, message));
            }
        }

        public Instrument GetInstrument()
        {
            return new Instrument { SerialNumber = SerialNumber, Model = Model };
        }

        public IEnumerable<IDispenserParameters> GetDispenserParameters()
        {
            return new[] { new DispenserParameters { Dispenser = 1 } };
        }

        /// <summary>
        /// With the communications log on, every text sent and received is written to the log.
        /// </summary>
        public void SetGenerateCommunicationsLog(bool onOff)
        {
            _communicationsLog = onOff;
        }

        public void InstrumentAsyncProcedureDone(string procedure, bool hasError, int code, string message, object data)
        {
            InstrumentProcedure?.Invoke(this, new InstrumentProcedureEventArgs
            {
                Procedure = procedure, HasError = hasError, Code = code, Message = message, Data = data
            });
        }

        /// <summary>
        /// Takes the model of the domain's instrument when it is this instrument.
        /// </summary>
        public bool PostHandshakeModelUpdate(Instrument instrument)
        {
            if (instrument == null || instrument.SerialNumber != SerialNumber)
            {
                return false;
            }
            Model = instrument.Model;
            return true;
        }

        /// <summary>
        /// Stops what the instrument is doing and answers with a completed EAK.
        /// </summary>
        public void Abort()
        {
            Interrupt(AbortCommand);
        }

        public void Dispose()
        {
            _received.CompleteAdding();
        }

        /// <summary>
        /// The operator leaves remote mode on the front panel, which stops what the instrument is doing.
        /// </summary>
        public void PressExitOnFrontPanel()
        {
            Interrupt(FrontPanelExitCommand);
        }

        public void ReportCommunicationError(CommunicationMessageType type)
        {
            var response = new SimulatedResponse { IsError = true, CompletionStatusCode = 900 };
            CommunicationError?.Invoke(this, new CommunicationMessageEventArgs { Type = type, Response = response });
        }

        /// <summary>
        /// The next measurement ends with a warning or an error of the given code.
        /// </summary>
        public void ReplyToNextMeasurement(Severity severity, int code)
        {
            _nextMeasurementStatus = severity == Severity.Error ? "ERR" : severity == Severity.Warning ? "WRN" : "OK";
            _nextMeasurementCode = code;
        }

        internal bool Connect()
        {
            Connected = true;
            return true;
        }

        internal void Disconnect()
        {
            Connected = false;
            TakingCommands = false;
        }

        internal void CompleteHandshake()
        {
            TakingCommands = true;
            HandshakeDone?.Invoke(this, new HandshakeDoneEventArgs { Success = true, StartupChecksOk = true });
        }

        internal void Send(string text)
        {
            if (_communicationsLog)
            {
                WriteToLog("->", text, SerialNumber);
            }
            SentCommand?.Invoke(this, new StringCommandEventArgs { Message = text });
            _received.Add(text);
        }

        private void Interrupt(string command)
        {
            while (_received.TryTake(out _))
            {
            }
            var old = _abortSource;
            _abortSource = new CancellationTokenSource();
            old.Cancel();
            _received.Add(command);
        }

        private void Run()
        {
            foreach (var text in _received.GetConsumingEnumerable())
            {
                if (!Silent)
                {
                    Process(text.Split(' '), _abortSource.Token);
                }
            }
        }

        private void Reply(params string[] lines)
        {
            var text = string.Join("\n", lines);
            if (_communicationsLog)
            {
                WriteToLog("<-", text, SerialNumber);
            }
            NewResponse?.Invoke(this, new StringCommandEventArgs { Message = text });
        }

        private static string End(string command, string status = "OK", int code = 0, string message = null)
        {
            return string.Format(CultureInfo.InvariantCulture, "END {0} {1} {2} {3}", command, status, code, message).TrimEnd();
        }

        private void Process(string[] words, CancellationToken abort)
        {
            var command = words[0];
            switch (command)
            {
                case AbortCommand:
                    Reply(End("EakSk", message: "Run aborted on the instrument"));
                    break;
                case FrontPanelExitCommand:
                    Reply(End("ExitSk"));
                    break;
                case "TimerSk":
                    ProcessTimer(words, abort);
                    break;
                case "MeasSk":
                    Measure(words, abort);
                    break;
                case "PlateSk":
                case "ActSk":
                    Reply("EXE " + command, End(command));
                    break;
                default:
                    Reply(End(command));
                    break;
            }
        }

        /// <summary>
        /// "TimerSk start N ms" arms timer N; "TimerSk wait N" answers when timer N has run out.
        /// </summary>
        private void ProcessTimer(string[] words, CancellationToken abort)
        {
            var timer = uint.Parse(words[2], CultureInfo.InvariantCulture);
            if (words[1] == "start")
            {
                _timers[timer] = DateTime.UtcNow.AddMilliseconds(int.Parse(words[3], CultureInfo.InvariantCulture));
                Reply(End("TimerSk"));
                return;
            }
            Reply("EXE TimerSk");
            var left = _timers.TryGetValue(timer, out var expiry) ? expiry - DateTime.UtcNow : TimeSpan.Zero;
            if (left > TimeSpan.Zero && abort.WaitHandle.WaitOne(left))
            {
                return;
            }
            Reply(End("TimerSk"));
        }

        /// <summary>
        /// "MeasSk plate step firstIteration iterations intervalMs x,y;x,y..." measures each well
        /// once per iteration; a well reads column + 1 + (row + 1) / 10 + iteration.
        /// </summary>
        private void Measure(string[] words, CancellationToken abort)
        {
            var started = DateTime.UtcNow;
            var first = int.Parse(words[3], CultureInfo.InvariantCulture);
            var iterations = int.Parse(words[4], CultureInfo.InvariantCulture);
            var interval = int.Parse(words[5], CultureInfo.InvariantCulture);
            var wells = words[6].Split(';').Select(w => w.Split(',').Select(int.Parse).ToArray()).ToList();
            Reply("EXE MeasSk");
            for (var iteration = first; iteration < first + iterations; iteration++)
            {
                if (iteration > first && abort.WaitHandle.WaitOne(interval))
                {
                    return;
                }
                var lines = wells.Select(w => string.Format(CultureInfo.InvariantCulture, "DAT MeasSk {0} {1} {2} {3} {4} {5} {6}",
                    words[1], words[2], w[0], w[1], iteration, w[0] + 1 + (w[1] + 1) / 10.0 + iteration,
                    (DateTime.UtcNow - started).TotalSeconds));
                Reply(lines.ToArray());
            }
            Reply(End("MeasSk", _nextMeasurementStatus ?? "OK", _nextMeasurementCode));
            _nextMeasurementStatus = null;
            _nextMeasurementCode = 0;
        }
    }

    /// <summary>
    /// A dispenser of the simulated instrument.
    /// </summary>
    public class DispenserParameters : IDispenserParameters
    {
        public int Dispenser { get; set; }
    }
}
