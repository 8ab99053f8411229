// Stand-in for the instrument's plug-in command mapper: turns the engine's requests and the
// simulated protocol runner's steps into command texts for the simulated instrument, and parses
// its reply texts into responses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.SimulatedInstrument
{
    public class SimulatedCommandMapper : ICommandMapper
    {
        private static readonly HashSet<string> KnownProcedures = new HashSet<string> { "Prime", "PlateIn", "PlateOut" };

        private readonly SimulatedInstrument _instrument;
        private readonly Queue<IInstrumentCommand> _moreCommands = new Queue<IInstrumentCommand>();
        private string _procedure;

        public SimulatedCommandMapper(SimulatedInstrument instrument)
        {
            _instrument = instrument;
        }

        /// <summary>
        /// How long a command waits for the instrument's first reply.
        /// </summary>
        public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public Func<bool> GetConnect()
        {
            return _instrument.Connect;
        }

        public Action GetDisconnect()
        {
            return _instrument.Disconnect;
        }

        /// <summary>
        /// The handshake: ConSk, then VerSk once ConSk has completed.
        /// </summary>
        public Queue<IInstrumentCommand> Handshake()
        {
            return Commands(Command(CommandType.ConSk));
        }

        public Queue<IInstrumentCommand> GetEak()
        {
            return Commands(Command(CommandType.EakSk));
        }

        public Queue<IInstrumentCommand> Byebye(bool appShutDown)
        {
            if (appShutDown && _instrument.HasSpecialShutdown)
            {
                return Commands(Command(CommandType.PlateSk, "out"), Command(CommandType.ExitSk));
            }
            return Commands(Command(CommandType.ExitSk));
        }

        public Queue<IInstrumentCommand> PostHandshakeCommands()
        {
            return Commands(Command(CommandType.ParamSk, _instrument.Model.Replace(' ', '_')));
        }

        public Queue<IInstrumentCommand> GetPlateMoveToDefault()
        {
            return Commands(Command(CommandType.PlateSk, "default"));
        }

        public Queue<IInstrumentCommand> ExecuteInstrumentProcedure(IInstrumentProcedure procedure)
        {
            if (!KnownProcedures.Contains(procedure.Procedure))
            {
                return new Queue<IInstrumentCommand>();
            }
            _procedure = procedure.Procedure;
            return Commands(Command(CommandType.ProcSk, procedure.Procedure));
        }

        public Queue<IInstrumentCommand> Map(IExecutableStep step)
        {
            var simulatedStep = (SimulatedStep)step;
            return Commands(Command(simulatedStep.CommandType, simulatedStep.Start()));
        }

        /// <summary>
        /// Replies outside a protocol: the handshake's and the procedures'.
        /// </summary>
        public void HandleReplyData(IResponse response)
        {
            if (!response.IsCompleted)
            {
                return;
            }
            switch (response.CommandType)
            {
                case CommandType.ConSk:
                    _moreCommands.Enqueue(Command(CommandType.VerSk));
                    break;
                case CommandType.VerSk:
                    _instrument.CompleteHandshake();
                    break;
                case CommandType.ProcSk:
                    _instrument.InstrumentAsyncProcedureDone(_procedure, response.IsError, response.CompletionStatusCode,
                        response.IsError ? "Procedure failed" : "Procedure done", null);
                    break;
            }
        }

        public bool HasMoreCommands(out Queue<IInstrumentCommand> commands)
        {
            commands = new Queue<IInstrumentCommand>(_moreCommands);
            _moreCommands.Clear();
            return commands.Count > 0;
        }

        /// <summary>
        /// One response per line: "EXE type" (executing), "DAT MeasSk plate step x y iteration
        /// value seconds" (a measured value) or "END type OK|WRN|ERR code [message]" (completed).
        /// </summary>
        public Queue<IResponse> ParseResponses(string response)
        {
            var responses = new Queue<IResponse>();
            foreach (var line in response.Split('\n'))
            {
                var words = line.Split(' ', 5);
                var parsed = new SimulatedResponse { CommandType = Enum.Parse<CommandType>(words[1]) };
                switch (words[0])
                {
                    case "EXE":
                        parsed.IsExecuting = true;
                        break;
                    case "DAT":
                        parsed.IsOnlyInfo = true;
                        parsed.HasData = true;
                        parsed.MeasurementData = ParseMeasurement(line.Split(' '));
                        break;
                    default:
                        parsed.IsCompleted = true;
                        parsed.IsWarning = words[2] == "WRN";
                        parsed.IsError = words[2] == "ERR";
                        parsed.CompletionStatusCode = int.Parse(words[3], CultureInfo.InvariantCulture);
                        if (words.Length > 4)
                        {
                            parsed.RunLogData = new RunLogData
                            {
                                Severity = parsed.IsError ? Severity.Error : parsed.IsWarning ? Severity.Warning : Severity.Information,
                                Type = MessageType.Normal,
                                Time = DateTime.UtcNow,
                                Message = words[4]
                            };
                        }
                        break;
                }
                responses.Enqueue(parsed);
            }
            return responses;
        }

        public void Dispose()
        {
        }

        private static MeasurementData ParseMeasurement(string[] words)
        {
            return new MeasurementData
            {
                PlateId = Guid.Parse(words[2]),
                StepID = Guid.Parse(words[3]),
                WellX = int.Parse(words[4], CultureInfo.InvariantCulture),
                WellY = int.Parse(words[5], CultureInfo.InvariantCulture),
                Iteration = int.Parse(words[6], CultureInfo.InvariantCulture),
                MeasurementValue = double.Parse(words[7], CultureInfo.InvariantCulture),
                RelativeMeasurementTime = double.Parse(words[8], CultureInfo.InvariantCulture)
            };
        }

        private SimulatedCommand Command(CommandType type, string arguments = null)
        {
            var text = arguments == null ? type.ToString() : type + " " + arguments;
            return new SimulatedCommand(_instrument, type, text, CommandTimeout);
        }

        private static Queue<IInstrumentCommand> Commands(params IInstrumentCommand[] commands)
        {
            return new Queue<IInstrumentCommand>(commands);
        }
    }

    /// <summary>
    /// A command of the simulated instrument. It blocks the executor until its reply completes it.
    /// </summary>
    public class SimulatedCommand : IInstrumentCommand
    {
        private static int _lastId;
        private readonly SimulatedInstrument _instrument;
        private readonly string _text;
        private readonly Timer _timeout;
        private readonly TimeSpan _timeoutTime;

        public SimulatedCommand(SimulatedInstrument instrument, CommandType type, string text, TimeSpan timeout)
        {
            _instrument = instrument;
            _text = text;
            _timeoutTime = timeout;
            CommandType = type;
            CommandId = Interlocked.Increment(ref _lastId);
            _timeout = new Timer(_ => TimeOutElapsed?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler TimeOutElapsed;
        public event EventHandler Executing;
        public event EventHandler CommandSent;
        public event EventHandler Executed;

        public CommandType CommandType { get; }

        public int CommandId { get; }

        public bool IsBlocking => true;

        public EventWaitHandle Blocker { get; } = new ManualResetEvent(false);

        public void Execute()
        {
            Blocker.Reset();
            Executing?.Invoke(this, EventArgs.Empty);
            _timeout.Change(_timeoutTime, Timeout.InfiniteTimeSpan);
            _instrument.Send(_text);
            CommandSent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Any reply shows the instrument took the command, so the timeout stops.
        /// </summary>
        public void ReplyReceived(IResponse response)
        {
            _timeout.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void HandleEnd(bool isError, bool isWarning, int completionStatusCode)
        {
            _timeout.Change(Timeout.Infinite, Timeout.Infinite);
            Executed?.Invoke(this, EventArgs.Empty);
            Blocker.Set();
        }
    }

    /// <summary>
    /// A parsed reply of the simulated instrument.
    /// </summary>
    public class SimulatedResponse : IResponse
    {
        public bool IsOnlyInfo { get; set; }

        public int CommandId { get; set; }

        public bool IsCompleted { get; set; }

        public bool IsError { get; set; }

        public bool IsWarning { get; set; }

        public int CompletionStatusCode { get; set; }

        public CommandType CommandType { get; set; }

        public IRunLogData RunLogData { get; set; }

        public IMeasurementData MeasurementData { get; set; }

        public bool HasData { get; set; }

        public bool IsExecuting { get; set; }
    }
}
