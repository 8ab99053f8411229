/*
 * Couples an instrument, a command mapper, a command executor, a result processor and a protocol
 * runner, and relays their events to its own subscribers. Mapped commands go to the executor and
 * sit in a sent list while executing. Responses coming back through the result processor are
 * matched to those commands by command type. Matched replies move the protocol runner to its next
 * step, while unmatched EAK and ExitSk replies complete an abort or a quit. While a session runs,
 * two long-running background tasks write measurement and run-log entries, queued by the response
 * and event handlers, to hashed files in a per-session temp folder. EndPersisting stops both
 * tasks, zips the folder into the session file and deletes it, so ExecuteSession must start
 * persisting before any response can be recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.ExecutionEngine.Resources;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    /// This class represents the main interface to the execution engine component.
    /// Works as a facade to all other management and execution classes.
    /// </summary>
    public class ExecutionEngine : IExecutionEngine, IDisposable
    {
        /// <summary>
        /// Set once in the constructor. It picks the temp and recovery folder names and decides
        /// whether audit-trail entries, AuditTrail.xml and Signatures.xml are written.
        /// </summary>
        readonly bool _isDdeVersion;
        private IInstrument _instrument;
        private ICommandMapper _mapper;
        private ICommandExecutor _commandExecutor;
        private IResultProcessor _resultProcessor;
        private IProtocolRunner _protocolRunner;
        private IDomainTypeCatalog _catalog;
        /// <summary>
        /// Set by StartPersisting and reset to null at the end of EndPersisting. While it is null,
        /// PersistResponse and PersistRunLog drop their data.
        /// </summary>
        private Session _session;
        /// <summary>
        /// Holds the temp folder, the plate and step index maps and the file hashes. Both
        /// background writers read from it, and SaveSessionToFile serializes it as Header.xml.
        /// </summary>
        private SessionContainer _sessionContainer;
        /// <summary>
        /// Each persist task is paired with its cancellation source. EndPersisting cancels the
        /// source, waits for the task and sets both to null.
        /// </summary>
        private Task _measurementPersistTask;
        private CancellationTokenSource _measurementPersistCancellationSource;
        private Task _runLogPersistTask;
        private CancellationTokenSource _runLogPersistCancellationSource;
        /// <summary>
        /// Read by GetNextStep. While it is true, the protocol does not advance to the next step.
        /// </summary>
        private bool _pauseExecution;

        /// <summary>
        /// Holds commands between their Executing event and their Executed or TimeOutElapsed event.
        /// Every access locks the list itself, because these events and the response handling can
        /// run on different threads.
        /// </summary>
        private readonly List<IInstrumentCommand> _sentCommands = new List<IInstrumentCommand>();
        /// <summary>
        /// Each Set wakes the measurement writer once. The writer drains the whole queue per wake,
        /// so several Sets before a wake collapse into one pass without losing items.
        /// </summary>
        private readonly AutoResetEvent _measurementPersistEvent = new AutoResetEvent(false);
        /// <summary>
        /// PersistResponse enqueues here, and only the measurement writer task dequeues.
        /// </summary>
        private ConcurrentQueue<IMeasurementData> _measurementPersistQueue = new ConcurrentQueue<IMeasurementData>();
        private readonly AutoResetEvent _runLogPersistEvent = new AutoResetEvent(false);
        private ConcurrentQueue<IRunLogData> _runLogPersistQueue = new ConcurrentQueue<IRunLogData>();

        /// <summary>
        /// Only stores the collaborators and subscribes to their events. No connection is made
        /// here; InitializeConnection does that.
        /// </summary>
        public ExecutionEngine(IInstrument instrument, ICommandMapper mapper, ICommandExecutor commandExecutor, IResultProcessor resultProcessor, IProtocolRunner protocolRunner, IDomainTypeCatalog catalog, ApplicationVersion applicationVersion)
        {
            _instrument = instrument;
            _mapper = mapper;
            _commandExecutor = commandExecutor;
            _resultProcessor = resultProcessor;
            _protocolRunner = protocolRunner;
            _pauseExecution = false;
            _catalog = catalog;
            _isDdeVersion = applicationVersion == ApplicationVersion.DDE;

            _instrument.HandshakeDone += (s, ea) => FireHandshakeDoneEvent(ea);
            _instrument.InstrumentProcedure += (s, ea) => this.HandleEvent(ea, InstrumentProcedure);
            _instrument.SentCommand += (s, ea) => this.HandleEvent(ea, SentCommand);
            // Every communication message is forwarded first. Any type other than Acknowledge or
            // AckOnly then aborts the run as an error, passing the message's response along.
            _instrument.CommunicationError += (s, ea) =>
            {
                this.HandleEvent(ea, CommunicationError);
                if (ea.Type != CommunicationMessageType.Acknowledge && ea.Type != CommunicationMessageType.AckOnly)
                {
                    Abort(AbortType.Error, ea.Response);
                }
            }; 
            // Raw instrument messages are not handled directly. They go to the result processor,
            // whose own NewResponse event drives the handling below.
            _instrument.NewResponse += (s, ea) =>{
                _resultProcessor.AddResponse(ea.Message);
            };
            // HandleResponse runs first because it copies the matched command's CommandId onto the
            // response. The response is then queued for persisting, and subscribers are notified
            // last on a pool thread.
            _resultProcessor.NewResponse += (s, ea) =>
            {
                HandleResponse(ea.Response);
                PersistResponse(ea.Response);
                this.HandleEventAsync(this, ea, NewResponse);
            };
            _commandExecutor.Waiting += (s, e) => { };
            _protocolRunner.StepStarted += (s, e) =>
            {
                HandleRunLogData(s, e);
                this.HandleEvent(e, StepStarted);
            };
            _protocolRunner.StepEnded += (s, e) =>
            {
                HandleRunLogData(s, e);
                this.HandleEvent(e, StepEnded);
            };
            // ErrorMessage and IsOnlyWarning are filled from the response before logging, because
            // the ExecutionError overload of HandleRunLogData reads them to build the entry's
            // message and severity.
            _protocolRunner.ExecutionError += (s, e) =>
            {
                e.ErrorMessage = e.Response.CompletionStatusCode.ToString();
                e.IsOnlyWarning = e.Response.IsWarning;
                HandleRunLogData(s, e);
                this.HandleEventAsync(this, e, ExecutionError);
            };
            _protocolRunner.DurationWait += (s, e) => this.HandleEvent(e, DurationWait);
            _protocolRunner.SessionStarted += (s, e) =>
            {
                HandleRunLogData(s, e);
                this.HandleEvent(e, SessionStarted);
            };
            // The ExecutionEnd entry must be queued before EndPersisting runs. EndPersisting stops
            // the writers and clears _session, after which PersistRunLog would drop the entry.
            _protocolRunner.SessionExecuted += (s, e) =>
            {
                HandleRunLogData(s, e);
                EndPersisting();
                this.HandleEvent(e, SessionExecuted);
            };
            // Ends persisting with the aborted state and the abort response's run-log entry before
            // subscribers hear of the abort.
            _protocolRunner.SessionAborted += (s, e) =>
            {
                EndPersistingAfterAbort(e);                
                this.HandleEvent(e, SessionAborted);
            };
            _protocolRunner.CurrentLoopIteration += (s, e) =>
            {
                HandleRunLogData(s,e);
                this.HandleEventAsync(this, e, CurrentLoopIteration);
            };
        }

        public event EventHandler<StringCommandEventArgs> SentCommand;
        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;
        public event EventHandler<ResponseEventArgs> NewResponse;
        public event EventHandler<SessionStartedEventArgs> SessionStarted;
        public event EventHandler<SessionExecutedEventArgs> SessionExecuted;
        public event EventHandler<SessionAbortedEventArgs> SessionAborted;
        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;
        public event EventHandler<UserActionEventArgs> UserAction;
        public event EventHandler<RunLogEventArgs> RunLogEvent;
        public event EventHandler<DurationWaitEventArgs> DurationWait;
        public event EventHandler<StepStartedEventArgs> StepStarted;
        public event EventHandler<StepEndedEventArgs> StepEnded;
        public event EventHandler<HandshakeDoneEventArgs> HandshakeDone;
        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;
        public event EventHandler<SessionAbortedEventArgs> QuitFromInstrument;
        public event EventHandler<SessionAbortedEventArgs> AbortFromInstrument;
        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;
        public event EventHandler<InstrumentDomainModelUpdatedEventArgs> InstrumentDomainModelUpdatedEvent;

        /// <summary>
        /// Gets the actual instrument
        /// </summary>
        public IInstrument Instrument { get { return _instrument; } }

        public IProtocolRunner ProtocolRunner { get { return _protocolRunner; } }

        protected ICommandMapper CommandMapper { get { return _mapper; } }

        /// <summary>
        /// Set by Abort. Cleared by FireAbortCompletedEvent and FireQuitFromInstrumentEvent.
        /// </summary>
        protected bool Aborting { get; set; }

        /// <summary>
        /// Holds the type of the abort in progress. HandleResponse reads it when a completed EAK
        /// reply arrives, to decide whether persisting must end and SessionAborted be raised.
        /// </summary>
        protected AbortType? CurrentlyAbortingType { get; set; }

        // IDisposable implementation
        public void Dispose()
        {
            // Logs first, while the instrument is still usable, then disposes the mapper and
            // instrument and stops the executor and result processor.
            _instrument.WriteToLog(">>", "ExecutionEngine.Dispose()", _instrument.SerialNumber);
            _mapper.Dispose();
            _instrument.Dispose();
            _commandExecutor.Stop();
            _resultProcessor.Stop();
        }

        /// <summary>
        /// Gets a reference to the actual instrument
        /// </summary>
        /// <returns>Instrument</returns>
        public virtual Instrument GetInstrument()
        {
            return _instrument.GetInstrument();
        }

        public IInstrument GetActualInstrument()
        {
            return _instrument;
        }

        /// <summary>
        /// Configures log generation
        /// </summary>
        /// <param name="onOff"></param>
        public void SetGenerateCommunicationsLog(bool onOff)
        {
            _instrument.SetGenerateCommunicationsLog(onOff);
        }

        /// <summary>
        /// Gets a list of all instrument specific dispenser parameters that are currently available
        /// </summary>
        /// <returns>an IEnumerable of IDispenserParameters</returns>
        public virtual IEnumerable<IDispenserParameters> GetDispenserParameters()
        {
            return _instrument.GetDispenserParameters();
        }

        /// <summary>
        /// Initializes the instrument connection
        /// </summary>
        public virtual bool InitializeConnection()
        {
            _instrument.WriteToLog(">>", "ExecutionEngine.InitializeConnection()", _instrument.SerialNumber);
            // Once the handshake is done the connection is reused as is, and the method reports
            // success without reconnecting.
            if (_instrument.TakingCommands)
            {
                _instrument.WriteToLog(">>",
                    "ExecutionEngine.InitializeConnection() - Already connected and handshake done",
                    _instrument.SerialNumber);
                return true;
            }

           
            bool connected = false;
                        
            _instrument.WriteToLog(">>", "ExecutionEngine.InitializeConnection() - Invoke connect",
                _instrument.SerialNumber);            
            // Returns true as soon as the handshake commands are queued, not when the handshake
            // completes. The outcome arrives later through HandshakeDone.
            if (_mapper.GetConnect().Invoke())
            {
                _instrument.WriteToLog(">>", "ExecutionEngine.InitializeConnection() - Handshake",
                _instrument.SerialNumber);
                var handShakeCommands = _mapper.Handshake();
                ExecuteCommands(handShakeCommands);
                connected = true;
            }

            return connected;
        }

        /// <summary>
        /// Disconnects the instrument connection, closing it first if the instrument is taking commands
        /// and no protocol is executing.
        /// </summary>
        public virtual void Disconnect()
        {
            _instrument.WriteToLog(">>", string.Format("ExecutionEngine.Disconnect(), TakingCommands = {0}", _instrument.TakingCommands), _instrument.SerialNumber);

            // While a protocol runs CloseConnection sends nothing, so no ExitSk reply is awaited.
            if (_instrument.TakingCommands && CloseConnection())
            {
                // TakingCommands turns false only when HandleResponse sees the ExitSk reply, so
                // this loop polls every 20 ms until that reply is processed.
                while (_instrument.TakingCommands)
                {
                    Thread.Sleep(20);
                }
            }
            _instrument.WriteToLog(">>",
                                    "ExecutionEngine.Disconnect() _mapper.GetDisconnect().Invoke()", 
                                    _instrument.SerialNumber);
            // The disconnect delegate is invoked whether or not the close step above ran.
            _mapper.GetDisconnect().Invoke();
        }

        /// <summary>
        /// Sends EAK to the remote instrument
        /// </summary>
        public void SendEak()
        {
            _instrument.WriteToLog(">>", "ExecutionEngine.SendEak()",
                _instrument.SerialNumber);
            Queue<IInstrumentCommand> executeEak = _mapper.GetEak();
            ExecuteCommands(executeEak);
        }

        /// <summary>
        /// A null or empty direction falls back to "##" as the log prefix.
        /// </summary>
        public void WriteInstrumentLog(string msg, string direction = null)
        {
            var dir = "##";
            if (!string.IsNullOrEmpty(direction))
            {
                dir = direction;
            }
            _instrument.WriteToLog(dir, msg, _instrument.SerialNumber);
        }

        
        /// <summary>
        /// Accepts an instrument procedure and tries to execute it on the system. 
        /// </summary>
        /// <param name="procedure">The procedure to execute.</param>
        /// <returns>True if executed, false if failed for some reason</returns>
        public bool ExecuteInstrumentProcedure(IInstrumentProcedure procedure)
        {
            _instrument.WriteToLog(">>", string.Format("ExecutionEngine.ExecuteInstrumentProcedure({0})", procedure.Procedure),
                _instrument.SerialNumber);
            // Without a completed handshake the procedure is not mapped. Instead the instrument
            // reports it as done with the connection-issue message, and false is returned.
            if(!_instrument.TakingCommands)
            {
                _instrument.WriteToLog(">>", "ExecutionEngine.ExecuteInstrumentProcedure() INSTRUMENT IS NOT TAKING COMMANDS",
                    _instrument.SerialNumber);
                _instrument.InstrumentAsyncProcedureDone(procedure.Procedure, true, 0, Platform_ExecutionEngine.InstrumentConnectionIssueMsg, null);
                return false;
            }


            var commands = _mapper.ExecuteInstrumentProcedure(procedure);
            return ExecuteInstrumentProcedureCommands(commands);
        }

        /// <summary>
        /// Closes the instrument connection, only if no protocol is executing. It sends BYEBYE too.
        /// </summary>
        public virtual bool CloseConnection()
        {
            _instrument.WriteToLog(">>", "ExecutionEngine.CloseConnection()" ,
                _instrument.SerialNumber);
            bool isClosed = false;
            // While the protocol runner is running nothing is sent and false is returned.
            // Disconnect relies on this to skip its wait.
            if(!_protocolRunner.IsRunning())
            {
                _instrument.WriteToLog(">>", "ExecutionEngine.CloseConnection() _mapper.Byebye()",
                               _instrument.SerialNumber);
                Queue<IInstrumentCommand> commands = _mapper.Byebye(false);
                ExecuteCommands(commands);
                isClosed = true;
            }

            return isClosed;
        }

        
        /// <summary>
        /// Root method for starting the execution of a session.
        /// </summary>
        /// <param name="session">The session to execute.</param>
        /// <param name="leavePlateInAfterExecution">Should the plate be released after the execution is over.</param>
        /// <param name="trayZHeight">Z height of the plate stacker opening.</param>
        /// <param name="useOpticalResponseCorrection">Sets whether or not to use optical response correction.</param>
        /// <param name="checkPlateInserted">True if the plate has to be checked if it is inserted by the sensor in the plate stacker opening. Default is false.</param>
        /// <returns>True if successful, false if not.</returns>
        public virtual bool ExecuteSession(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false)
        {
            // Persisting starts before the runner is initialized, so the temp folder and both
            // writers exist by the time the first replies arrive.
            StartPersisting(session);

            bool success = _protocolRunner.InitializeExecution(session, leavePlateInAfterExecution, trayZHeight, useOpticalResponseCorrection, checkPlateInserted);
            _protocolRunner.PlateLayout = session.PlateLayout;
            if (success)
            {
                // Only the first step is started here. Later steps are started by GetNextStep,
                // which HandleResponse and HandleUserAction call once the current step is
                // executed.
                IExecutableStep step = _protocolRunner.GetNextStep();
                if (step != null)
                {
                    ExecuteStep(step);
                }
            }
            else
            {
                // Nothing runs, so the writers that StartPersisting began are stopped again.
                _measurementPersistCancellationSource.Cancel();
                _runLogPersistCancellationSource.Cancel();
                // Blocks until both writers have drained their queues, finalized their hashes and
                // closed their files.
                Task.WaitAll(_measurementPersistTask, _runLogPersistTask);
            }

            return success;
        }

        /// <summary>
        /// Immediately executes a command to the instrument
        /// </summary>
        /// <param name="command">The command to be sent to the instrument</param>
        public void ExecuteImmediately(IInstrumentCommand command)
        {
            // Hooking the command events means an immediate command is tracked in _sentCommands
            // like a queued one, so its reply can be matched.
            SetInstrumentCommandEvents(command);
            _commandExecutor.ExcuteImmediately(command);
        }

        /// <summary>
        /// States whether the execution engine is working on a command or session or has a command or session in its queue.
        /// </summary>
        /// <returns>True if executing or has something to execute. False otherwise.</returns>
        public bool Executing()
        {
            // The checks run in order: queued executor tasks, commands in flight, then the
            // protocol runner. The first positive check is logged, which shows what is keeping the
            // engine busy.
            if (_commandExecutor.HasTasks())
            {
                _instrument.WriteToLog("--", "ExecutionEngine.Executing() _commandExecutor.HasTasks()",_instrument.SerialNumber);
                return true;
            }

            if(_sentCommands.Count > 0)
            {
                _instrument.WriteToLog("--", "ExecutionEngine.Executing() _sentCommands.Count > 0", _instrument.SerialNumber);
                return true;
            }

            if (_protocolRunner.IsRunning())
            {
                _instrument.WriteToLog("--", "ExecutionEngine.Executing() _protocolRunner.IsRunning()", _instrument.SerialNumber);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Root method for handling a user action received from the user
        /// </summary>
        /// <param name="userActionPackage">Package which defines the user action</param>
        public virtual void HandleUserAction(IUserActionPackage userActionPackage)
        {
            // The current step decides whether the user's answer lets it finish. If so, the step
            // ends and the protocol advances; if not, the run is aborted as an error.
            IExecutableStep step = _protocolRunner.GetCurrentStep();
            if(step.HandleUserAction(userActionPackage))
            {
                // Steps without a domain step or with an empty Id get no StepEnded, matching
                // ExecuteStep, which raises no StepStarted for them.
                if (step.DomainStep != null && step.DomainStep.Id != default(Guid))
                {
                    var e = new StepEndedEventArgs
                    {
                        DomainStepId = step.DomainStep.Id,
                        EndTime = DateTime.UtcNow
                    };
                    HandleRunLogData(this, e);
                    this.HandleEvent(e, StepEnded);
                }
                GetNextStep();
            }
            else
            {
                Abort(AbortType.Error);
            }
        }

        /// <summary>
        /// Aborts the execution. 
        /// </summary>
        /// <param name="abortType">The type of abort.</param>
        /// <param name="response">Response for error abort.</param>
        public virtual void Abort(AbortType abortType, IResponse response = null)
        {
            _instrument.WriteToLog(">>", "ExecutionEngine.Abort()" ,
                _instrument.SerialNumber);
            // The queues are cleared before the runner aborts, so no further queued command is
            // sent and no pending command can match a late reply. The abort completes later, when
            // the EAK reply reaches HandleResponse.
            Aborting = true;
            CurrentlyAbortingType = abortType;
            ClearCmdAndResponseQueues();
            _protocolRunner.Abort(abortType, response);

            // The instrument is asked to abort only while the handshake is done.
            if(_instrument.TakingCommands)
            {
                _instrument.Abort();
            }
        }

        /// <summary>
        /// Root method for when connection is lost unexpectedly ungracefully. 
        /// </summary>
        public virtual void HandleConnectionLost()
        {
            // Only writes a log entry. No state is changed here.
            _instrument.WriteToLog(">>", "ExecutionEngine.HandleConnectionLost()", _instrument.SerialNumber);
            
        }

        /// <summary>
        /// Tells whether the execution engine is connected to an instrument or not.
        /// </summary>
        /// <returns>True if connected, false if not.</returns>
        public bool IsConnected()
        {
            return _instrument.Connected;
        }

        /// <summary>
        /// Tells whether the execution engine is taking commands from an instrument or not. Corresponds
        /// to the fact that the handshake is done. 
        /// </summary>
        /// <returns>True if handshake is done. False if no connection or handshake is not ongoing.</returns>
        public bool TakingCommands()
        {
            return _instrument.TakingCommands;
        }

        /// <summary>
        /// Returns Guid.Empty when there is no current step or the step has no domain step.
        /// </summary>
        public Guid GetCurrentStepId()
        {
            var step = _protocolRunner.GetCurrentStep();
            if (step == null || step.DomainStep == null)
            {
                return Guid.Empty;
            }
            return step.DomainStep.Id;
        }

        public void InstrumentDomainModelUpdated(Instrument instrumentFromDb)
        {
            var ea = new InstrumentDomainModelUpdatedEventArgs {Instrument = instrumentFromDb};
            this.HandleEvent(ea, InstrumentDomainModelUpdatedEvent);
        }

        /// <summary>
        /// This method updates instrument domain with data in the specified domain instrument.
        /// </summary>
        /// <param name="instrumentFromDb">Instrument domain object whose data is to be used to update the instrument.</param>
        public virtual void PostHandshakeModelUpdate(Instrument instrumentFromDb)
        {
            // The post-handshake commands are queued only when the instrument reports that the
            // update applied.
            if (_instrument.PostHandshakeModelUpdate(instrumentFromDb))
            {
                var postHandshakeCommands = _mapper.PostHandshakeCommands();
                ExecuteCommands(postHandshakeCommands);
            }
        }


        /// <summary>
        /// Root method when the applications is closing.
        /// </summary>
        public virtual void AppShutDown()
        {
            Queue<IInstrumentCommand> commands = _mapper.Byebye(true);
            ExecuteCommands(commands);
        }


        public bool HasSpecialShutdown()
        {
            return _instrument.HasSpecialShutdown;
        }


        /// <summary>
        /// Pausing only sets the flag, and GetNextStep then writes an error entry instead of
        /// advancing. Unpausing calls GetNextStep right away to resume with the next step.
        /// </summary>
        public virtual void PauseExecution(bool pause)
        {
            _pauseExecution = pause;
            if (!_pauseExecution)
            {
                GetNextStep();
            }
        }

        /// <summary>
        /// The base engine always reports pause support.
        /// </summary>
        public virtual bool HasPauseExecution()
        {
            return true;
        }

        /// <summary>
        /// The base engine reports (false, BeamType.None).
        /// </summary>
        public virtual Tuple<bool, BeamType> GetBeamType()
        {
            return new Tuple<bool, BeamType>(false, BeamType.None);
        }


        protected virtual bool ExecuteInstrumentProcedureCommands(Queue<IInstrumentCommand> commands)
        {
            // A null or empty queue is logged and reported as false, with nothing sent.
            if (commands == null || !commands.Any())
            {
                _instrument.WriteToLog(">>",
                    "ExecutionEngine.ExecuteInstrumentProcedure() Nothing to execute.", _instrument.SerialNumber);
                return false;
            }
            _instrument.WriteToLog(">>",
                "ExecutionEngine.ExecuteInstrumentProcedure() Executing commands",
                _instrument.SerialNumber);
            ExecuteCommands(commands);

            return true;
        }

        /// <summary>
        /// Executes commands that have been mapped.
        /// </summary>
        /// <param name="commands">Commands that have been mapped.</param>
        protected void ExecuteCommands(Queue<IInstrumentCommand> commands)
        {
            // The events are hooked before AddTask, so the Executing handler can register the
            // command in _sentCommands. The loop enumerates without dequeuing, so the caller's
            // queue keeps its items.
            foreach (IInstrumentCommand command in commands)
            {
                SetInstrumentCommandEvents(command);
                _commandExecutor.AddTask(command);
            }
        }

        /// <summary>
        /// Virtual method wrapping EAK command.
        /// </summary>
        protected virtual void ExecuteEak()
        {
            var eakCommand = _mapper.GetEak();
            ExecuteCommands(eakCommand);
        }

        /// <summary>
        /// Virtual method wrapping SetPlateAccelerationToDefault() command.
        /// </summary>
        protected virtual void SetPlateAccelerationToDefault()
        {
            var command = _mapper.GetPlateMoveToDefault();
            ExecuteCommands(command);
        }

        protected void FireSessionStartedEvent(SessionStartedEventArgs e)
        {
            this.HandleEvent(e, SessionStarted);
        }

        protected void FireSessionExecutedEvent(SessionExecutedEventArgs e)
        {
            this.HandleEvent(e, SessionExecuted);
        }

        /// <summary>
        /// A wrapper to exposes a method on the execution engine to fire the StepStarted Event from within subclasses.
        /// </summary>
        /// <param name="e">Arguments to the method that is assigned the event</param>
        protected void FireStepStartedEvent(StepStartedEventArgs e)
        {
            this.HandleEvent(e, StepStarted);
        }

        /// <summary>
        /// A wrapper to exposes a method on the execution engine to fire the StepEnded Event from within subclasses.
        /// </summary>
        /// <param name="e">Arguments to the method that is assigned the event</param>
        protected void FireStepEndedEvent(StepEndedEventArgs e)
        {
            this.HandleEvent(e, StepEnded);
        }

        /// <summary>
        /// A wrapper to exposes a method on the execution engine to fire the CurrentLoopIteration Event from within subclasses.
        /// </summary>
        /// <param name="e">Arguments to the method that is assigned the event</param>
        protected void FireStepIterationChangedEvent(StepIterationChangedEventArgs e)
        {
            this.HandleEvent(e, CurrentLoopIteration);
        }

        /// <summary>
        /// The abort state is reset before AbortFromInstrument is raised, so handlers see the
        /// engine as no longer aborting.
        /// </summary>
        protected void FireAbortCompletedEvent(SessionAbortedEventArgs e)
        {
            Aborting = false;
            CurrentlyAbortingType = null;
            this.HandleEvent(e, AbortFromInstrument);
        }

        protected void FireSessionAbortedEvent(SessionAbortedEventArgs e)
        {
            this.HandleEvent(e, SessionAborted);
        }

        /// <summary>
        /// Like FireAbortCompletedEvent, it resets the abort state first, then raises
        /// QuitFromInstrument.
        /// </summary>
        protected void FireQuitFromInstrumentEvent(SessionAbortedEventArgs e)
        {
            Aborting = false;
            CurrentlyAbortingType = null;
            this.HandleEvent(e, QuitFromInstrument);
        }

        protected void FireCommunicationErrorEvent(CommunicationMessageEventArgs e)
        {
            this.HandleEvent(e, CommunicationError);
        }

        /// <summary>
        /// ExecutionError is always raised on a pool thread, not on the caller's thread.
        /// </summary>
        protected void FireExecutionErrorEvent(ExecutionErrorEventArgs e)
        {
            this.HandleEventAsync(this, e, ExecutionError);
        }

        protected void FireRunLogEvent(object s, RunLogEventArgs e)
        {
            this.HandleEvent(s, e, RunLogEvent);
        }

        protected void FireHandshakeDoneEvent(bool success = true, bool hasError = false, bool startupchecksOk = true, InstrumentCompatibility compatibility = InstrumentCompatibility.Unknown, IList<StartupCheckItem> checkItems = null)
        {
            var ea = new HandshakeDoneEventArgs
            {
                Success = success,
                HasError = hasError,
                StartupChecksOk = startupchecksOk,
                Compatibility = compatibility,
                CheckItems = checkItems,
            };
            FireHandshakeDoneEvent(ea);
        }
        
        /// <summary>
        /// A handshake that reports an error is followed by an EAK before subscribers are notified
        /// on a pool thread.
        /// </summary>
        protected void FireHandshakeDoneEvent(HandshakeDoneEventArgs ea)
        {
            if (ea.HasError)
            {
                ExecuteEak();
            }
            this.HandleEventAsync(this, ea, HandshakeDone);
        }
        
        /// <summary>
        /// This overload and the other event-args overloads below, except the UserAction one, build
        /// and persist an entry only when RunLogEvent has a subscriber. With no subscriber, nothing
        /// reaches the run-log file or ExecutionLogs. Session start and end entries carry
        /// Guid.Empty as step.
        /// </summary>
        protected void HandleRunLogData(object sender, SessionExecutedEventArgs e)
        {
            var handler = RunLogEvent;
            if (handler != null)
            {
                var runLogData = new RunLogData
                {
                    Severity = Severity.Information,
                    Type = MessageType.ExecutionEnd,
                    Time = e.EndTime,
                    StepId = Guid.Empty
                };
                PersistRunLog(runLogData);
                handler(sender, new RunLogEventArgs { RunLogData = runLogData });
            }
        }

        protected void HandleRunLogData(object sender, SessionStartedEventArgs e)
        {
            var handler = RunLogEvent;
            if (handler != null)
            {
                var runLogData = new RunLogData
                {
                    Severity = Severity.Information,
                    Type = MessageType.ExecutionStart,
                    Time = e.StartTime,
                    StepId = Guid.Empty
                };
                PersistRunLog(runLogData);
                handler(sender, new RunLogEventArgs { RunLogData = runLogData });
            }
        }

        /// <summary>
        /// The severity is Warning when IsOnlyWarning is set and Error otherwise. Either way, the
        /// run-log writer later sets the session's error-or-warning flag.
        /// </summary>
        protected void HandleRunLogData(object sender, ExecutionErrorEventArgs e)
        {
            var handler = RunLogEvent;
            if (handler != null)
            {
                var runLogData = new RunLogData
                {
                    Severity = e.IsOnlyWarning ? Severity.Warning : Severity.Error,
                    Type = MessageType.ExecutionError,
                    Time = e.Time,
                    StepId = e.DomainStepId,
                    Message = e.ErrorMessage
                };
                PersistRunLog(runLogData);
                handler(sender, new RunLogEventArgs { RunLogData = runLogData });
            }
        }

        protected void HandleRunLogData(object sender, StepStartedEventArgs e)
        {
            // Step events without a domain step Id are skipped entirely, so they produce no
            // run-log entry and no RunLogEvent.
            if (e.DomainStepId == Guid.Empty)
            {
                return;
            }
            var handler = RunLogEvent;
            if (handler != null)
            {
                var runLogData = new RunLogData
                    {
                        Severity = Severity.Information,
                        Type = MessageType.StepStart,
                        IsControlStep = e.IsControlStep,
                        Time = e.StartTime,
                        StepId = e.DomainStepId
                    };
                PersistRunLog(runLogData);
                handler(sender, new RunLogEventArgs { RunLogData = runLogData });
            }
        }

        protected void HandleRunLogData(object sender, StepEndedEventArgs e)
        {
            if (e.DomainStepId == Guid.Empty)
            {
                return;
            }
            var handler = RunLogEvent;
            if (handler != null)
            {
                var runLogData = new RunLogData
                {
                    Severity = Severity.Information,
                    Type = MessageType.StepEnd,
                    IsControlStep = e.IsControlStep,
                    Time = e.EndTime,
                    StepId = e.DomainStepId
                };
                PersistRunLog(runLogData);
                handler(sender, new RunLogEventArgs { RunLogData = runLogData });
            }
        }

        /// <summary>
        /// One call can produce up to two entries, one for the well loop and one for the kinetic
        /// loop. Each is skipped when its changed flag is false or its iteration is -1.
        /// </summary>
        protected void HandleRunLogData(object sender, StepIterationChangedEventArgs e)
        {
            var handler = RunLogEvent;
            if (handler != null)
            {
                if(e.IsWellLoopIterationChanged && e.WellLoopIteration != -1)
                {

                    var runLogData = new RunLogData
                        {
                            Severity = Severity.Information,
                            Type = MessageType.WellLoopIterationStart,
                            Time = DateTime.UtcNow.Subtract(TimeSpan.FromTicks(1)),
                            StepId = e.WellLoopStepId,
                            Message = string.Format("WellLoopIteration: {0} WellLoopCount: {1}", e.WellLoopIteration + 1, e.WellLoopCount),
                        };
                    PersistRunLog(runLogData);
                    handler(sender, new RunLogEventArgs { RunLogData = runLogData });
                }

                if (e.IsKineticIterationChanged && e.Iteration != -1)
                {
                    var runLogData = new RunLogData
                    {
                        Severity = Severity.Information,
                        Type = MessageType.KineticIterationStart,
                        Time = DateTime.UtcNow,
                        StepId = e.KineticLoopStepId
                    };

                    // A time-limited loop reports TimeLeft instead of a count. For example,
                    // Iteration 2 with KineticLoopCount 10 gives "Iteration: 3 KineticLoopCount:
                    // 10".
                    if(e.IsKineticLoopTimeLimited)
                    {
                        runLogData.Message = string.Format("Iteration: {0} TimeLeft: {1}", e.Iteration + 1, e.TimeLeft);
                    }
                    else
                    {
                        runLogData.Message = string.Format("Iteration: {0} KineticLoopCount: {1}", e.Iteration + 1, e.KineticLoopCount);
                    }

                    PersistRunLog(runLogData);
                    handler(sender, new RunLogEventArgs { RunLogData = runLogData });
                }
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one persists the entry even without a RunLogEvent
        /// subscriber. StepId holds the package Id, which MapToData leaves out for UserAction
        /// entries.
        /// </summary>
        protected void HandleRunLogData(object sender, UserActionEventArgs e)
        {
            var runLogData = new RunLogData
                {
                    Severity = Severity.Information,
                    Type = MessageType.UserAction,
                    StepId = e.UserActionPackage.Id,
                    Message = e.UserActionPackage.Message,
                    Time = DateTime.UtcNow
                };
            PersistRunLog(runLogData);
            var handler = RunLogEvent;
            if (handler != null)
            {
               handler(sender, new RunLogEventArgs { RunLogData = runLogData });
            }
        }

        /// <summary>
        /// Info-only responses change no state. A matching command gets the response's CommandId
        /// and, once the response is completed, its end handling. With no current step, the reply
        /// goes to the mapper's non-protocol path. Otherwise the runner judges the reply and the
        /// protocol advances when the step is executed. Responses that match no command are handled
        /// only for EAK and ExitSk.
        /// </summary>
        protected virtual void HandleResponse(IResponse response)
        {
            if (response.IsOnlyInfo)
            {
                return;
            }
            IInstrumentCommand command = FindMatching(response);
            if (command != null)
            {
                response.CommandId = command.CommandId;
                if (response.IsCompleted)
                {
                    command.HandleEnd(response.IsError, response.IsWarning, response.CompletionStatusCode);
                }
                IExecutableStep step = _protocolRunner.GetCurrentStep();
                if (step == null)
                {
                    // The mapper may queue follow-up commands from this reply, which is how
                    // command sequences outside a protocol continue.
                    HandleNonProtocolReply(response);
                    if (response.CommandType == CommandType.ExitSk)
                    {
                        // Clearing TakingCommands ends the wait loop in Disconnect.
                        _instrument.TakingCommands = false;
                    }
                    return;
                }
                if (_protocolRunner.HandleReply(response))
                {
                    // A reply can be accepted without finishing the step. The protocol advances
                    // only once the step reports it is executed.
                    if (step.IsExecuted)
                    {
                        if (response.CommandType == CommandType.ExitSk)
                        {
                            _instrument.TakingCommands = false;
                        }
                        GetNextStep();
                    }
                }
                else // Aborting, error or SkanIt aborted
                {
                    _instrument.WriteToLog(">>",
                        "ExecutionEngine.HandleResponse(): _protocolRunner.HandleReply(response) returns FALSE ==> Abort(AbortType.SkanItAborted).", _instrument.SerialNumber);
                    Abort(AbortType.SkanItAborted);
                }
            }
            else
            {
                // An unmatched, completed EAK reply finishes an abort. Errors and warnings in it
                // are reported, another EAK is sent and plate acceleration is reset. For an Abort,
                // or the abort type used in the branch above, persisting ends and SessionAborted
                // is raised. AbortCompleted is raised in every case.
                if (response.CommandType == CommandType.EakSk && response.IsCompleted)
                {
                    if (response.IsWarning || response.IsError)
                    {
                        var ea = new ExecutionErrorEventArgs
                        {
                            Response = response,
                            Time = DateTime.UtcNow,
                            ErrorMessage = response.CompletionStatusCode.ToString(),
                            IsOnlyWarning = response.IsWarning
                        };
                        _instrument.WriteToLog(">>",
                            "ExecutionEngine.HandleResponse(): _protocolRunner.HandleReply(response) FIRE ExecutionErrorEvent.", _instrument.SerialNumber);
                        this.HandleEventAsync(this, ea, ExecutionError);
                    }
                    ExecuteEak();
                    SetPlateAccelerationToDefault();
                    if (CurrentlyAbortingType.HasValue)
                    {
                        if (CurrentlyAbortingType.Value == AbortType.Abort || CurrentlyAbortingType.Value == AbortType.SkanItAborted)
                        {
                            // For the abort type used when the runner rejects a reply, the reply's
                            // run-log entry is re-typed to ExecutionErrorEnd before
                            // EndPersistingAfterAbort persists it.
                            if (CurrentlyAbortingType.Value == AbortType.SkanItAborted && response.RunLogData != null)
                            {
                                response.RunLogData.Type = MessageType.ExecutionErrorEnd;
                            }

                            // An EAK without run-log data is timed on arrival.
                            var ea = new SessionAbortedEventArgs { Time = response.RunLogData != null ? response.RunLogData.Time : DateTime.UtcNow, Reponse = response };
                            EndPersistingAfterAbort(ea);
                            _instrument.WriteToLog(">>",
                                "ExecutionEngine.HandleResponse(): _protocolRunner.HandleReply(response) FIRE SessionAbortedEvent.", _instrument.SerialNumber);
                            FireSessionAbortedEvent(ea);
                        }
                    }
                    
                    
                    FireAbortCompletedEvent(new SessionAbortedEventArgs { Reponse = response });
                    return;
                }
                // An unmatched ExitSk reply is treated as a quit from the instrument. Queues are
                // cleared, the runner aborts as an error, the handshake state is dropped, and both
                // quit and abort-completed are raised.
                if (response.CommandType == CommandType.ExitSk)
                {
                    ClearCmdAndResponseQueues();
                    _protocolRunner.Abort(AbortType.Error);
                    _instrument.TakingCommands = false;
                    FireQuitFromInstrumentEvent(new SessionAbortedEventArgs{Reponse = response});
                    FireAbortCompletedEvent(new SessionAbortedEventArgs { Reponse = response });
                }
            }
        }

        /// <summary>
        /// The executor is cleared before the sent list, so no further task can be started and
        /// recorded after the list is emptied.
        /// </summary>
        protected void ClearCmdAndResponseQueues()
        {
            _commandExecutor.Clear();
            lock (_sentCommands)
            {
                _sentCommands.Clear();
            }
            
        }

        protected void HandleNonProtocolReply(IResponse response)
        {
            // The mapper reads the reply first, because whether it has more commands can depend on
            // that reply.
            _mapper.HandleReplyData(response);
            Queue<IInstrumentCommand> commands;
            if (_mapper.HasMoreCommands(out commands))
            {
                ExecuteCommands(commands);
            }
        }

        protected IInstrumentCommand FindMatching(IResponse responseTo)
        {
            lock (_sentCommands)
            {
                return SearchMatching(_sentCommands, responseTo);
            }
        }

        /// <summary>
        /// The first command with the same command type wins. Because commands are added as they
        /// start executing, two in-flight commands of the same type mean the reply goes to the one
        /// that started first. ReplyReceived is called on the chosen command before it is returned.
        /// </summary>
        protected virtual IInstrumentCommand SearchMatching(IEnumerable<IInstrumentCommand> commands, IResponse responseTo)
        {
            foreach (IInstrumentCommand command in commands)
            {
                if (command.CommandType == responseTo.CommandType)
                {
                    command.ReplyReceived(responseTo);
                    return command;
                }
            }
            return null;
        }

        /// <summary>
        /// Nothing happens when UserAction has no subscriber, not even a run-log entry. When the
        /// package asks for one, the entry is written and RunLogEvent raised before UserAction.
        /// </summary>
        protected void StartUserAction(IUserActionPackage userActionPackage)
        {
            if (UserAction != null)
            {
                var ea = new UserActionEventArgs {UserActionPackage = userActionPackage};
                if (userActionPackage.AddEntryToRunLog)
                {
                    //Yes this fires RunlogEvent event.
                    HandleRunLogData(this, ea);
                }
                UserAction(this, ea);
            }
        }

        protected void StartPersisting(Session session)
        {
            // Results and logs are set to null before Session.xml is written, so the snapshot
            // excludes data from any earlier run. The error-or-warning flag is reset for the new
            // run.
            _session = session;
            session.Results = null;
            session.ExecutionLogs = null;
            session.SetExecutionErrorOrWarningFlag(false);
            // The temp folder lies under CommonApplicationData, in a subfolder chosen by
            // _isDdeVersion, and is named after the session Id, so each session gets its own
            // folder.
            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format(@"Brimerel\MIP\ExecutionTempFiles\{0}", _isDdeVersion ? "DDE" : "RE"));
            var tempPath = Path.Combine(dataDirectory, session.Id.ToString());
            Directory.CreateDirectory(tempPath);
            _sessionContainer = new SessionContainer
                {
                TempFolder = tempPath,
                OriginalLoadPath = session.GetLoadedPath()
                };
            
            // The index maps let the writers replace plate and step Guids with small indexes. They
            // must exist before the writers start.
            _sessionContainer.GeneratePlateIndexes(session.PlateLayout.Plates.Select(s => s.Id));
            _sessionContainer.GenerateStepIndexes(session.Protocol.ProtocolSteps.Select(s => s.Id));

            _session.ExecutionStart = DateTime.UtcNow;
            _session.State |= SessionState.Executing;

            if (_isDdeVersion)
            {
                var auditSession = SessionTracker.CreateCommentEntry(_session, _session.ExecutedBy, Platform_ExecutionEngine.AuditTrailRunStarted, true, AuditTrailActionType.ExecuteSession);
                _session.AddAuditTrailSession(auditSession);
            }
            // Writes Session.xml and Header.xml. Header.xml is written again at the end with the
            // final file hashes.
            SaveSessionToFile(tempPath);

            // New lists are created after the save, so the in-memory session collects this run's
            // results and log entries.
            _session.Results = new List<Result>();
            _session.ExecutionLogs = new List<ExecutionLog>();

#region measurements persist
            // Items left in the queues from an earlier session are discarded before the new writer
            // starts.
            while (!_measurementPersistQueue.IsEmpty)
            {
                IMeasurementData data;
                _measurementPersistQueue.TryDequeue(out data);
            }
            _measurementPersistCancellationSource = new CancellationTokenSource();
            // Background writer for measurements: drains the queue whenever PersistResponse
            // signals, and otherwise wakes every 250 ms to check for cancellation. It runs until
            // EndPersisting, or a failed start of the run, cancels it, and only then finalizes the
            // SHA-256 hash of everything written.
            _measurementPersistTask = new TaskFactory().StartNew(t =>
                {
                    // The hash is computed over exactly the bytes written through the
                    // CryptoStream. FlushFinalBlock completes it, so it matches the file contents.
                    var hasher = SHA256.Create();
                    using (var outputStream = new FileStream(Path.Combine(tempPath, "Measurements.data"), FileMode.Create, FileAccess.Write))
                    using (var cryptoStream = new CryptoStream(outputStream, hasher, CryptoStreamMode.Write))
                    {
                     // Starts at 0 for every session and increases by one per written measurement.
                     // The first measurement written gets ResultIndex 0, the third gets 2.
                     ulong resultIndex = 0;
                     // After cancellation the writer goes on until the queue is empty, so no
                     // queued item is lost.
                     while (!((CancellationToken)t).IsCancellationRequested || !_measurementPersistQueue.IsEmpty)
                     {
                         // WaitOne returns false after 250 ms without a signal. The outer loop
                         // then rechecks cancellation and queue state.
                         if (_measurementPersistEvent.WaitOne(250))
                         {
                             while (!_measurementPersistQueue.IsEmpty)
                             {
                                 IMeasurementData mData;
                                 _measurementPersistQueue.TryDequeue(out mData);
                                 if(mData != null)
                                 {
                                     // Map from domain model IDs to indexes
                                     var plateIndex = _sessionContainer.GetPlateIndex(mData.PlateId);
                                     mData.PlateIndex = plateIndex;
                                     var stepIndex = _sessionContainer.GetStepIndex(mData.StepID);
                                     mData.StepIndex = stepIndex;
                                     mData.ResultIndex = resultIndex;
                                     // The Result is added to the session on this writer thread,
                                     // not on the thread that received the response.
                                     AddResult(mData);
                                     // Each item becomes one CSV line ending in CRLF, encoded as
                                     // UTF-8.
                                     var measStr = mData.ToCsv() + "\r\n";
                                     var utf8Bytes = Encoding.UTF8.GetBytes(measStr);
                                     cryptoStream.Write(utf8Bytes, 0, utf8Bytes.Length);
                                     cryptoStream.Flush();
                                     resultIndex++;
                                 }
                             }
                         }
                     }
                         cryptoStream.FlushFinalBlock();
                         // The hash lands in the container before EndPersisting rewrites
                         // Header.xml. EndPersisting waits on this task, so the hash is present
                         // when the header is saved.
                         _sessionContainer.MeasurementHash = hasher.Hash;
                    }
                }, _measurementPersistCancellationSource.Token, TaskCreationOptions.LongRunning);
#endregion

#region run log persist
            while (!_runLogPersistQueue.IsEmpty)
            {
                IRunLogData data;
                _runLogPersistQueue.TryDequeue(out data);
            }

            _runLogPersistCancellationSource = new CancellationTokenSource();
            // Works like the measurement writer but writes run-log entries to Execution.log, with
            // LogHash as its hash.
            _runLogPersistTask = new TaskFactory().StartNew(t =>
                {
                    var hasher = SHA256.Create();
                    using (var outputStream = new FileStream(Path.Combine(tempPath, "Execution.log"), FileMode.Create, FileAccess.Write))
                    using (var cryptoStream = new CryptoStream(outputStream, hasher, CryptoStreamMode.Write))
                    {
                        while (!((CancellationToken)t).IsCancellationRequested || !_runLogPersistQueue.IsEmpty)
                    {
                        if (_runLogPersistEvent.WaitOne(250))
                        {
                            while (!_runLogPersistQueue.IsEmpty)
                            {
                                IRunLogData data;
                                _runLogPersistQueue.TryDequeue(out data);
                                if(data != null)
                                {
                                    // The flag is set when the entry is written, not when it is
                                    // queued.
                                    if (data.Severity != Severity.Information)
                                    {
                                        _session.SetExecutionErrorOrWarningFlag(true);
                                    }

                                    // Map step ID to step index
                                    var stepIndex = _sessionContainer.GetStepIndex(data.StepId);
                                    data.StepIndex = stepIndex;

                                    var logStr = data.ToCsv() + "\r\n";
                                    var utf8Bytes = Encoding.UTF8.GetBytes(logStr);
                                    cryptoStream.Write(utf8Bytes, 0, utf8Bytes.Length);
                                    cryptoStream.Flush();
                                }
                            }
                        }
                    }
                         cryptoStream.FlushFinalBlock();
                         _sessionContainer.LogHash = hasher.Hash;
                    }
                }, _runLogPersistCancellationSource.Token, TaskCreationOptions.LongRunning);
#endregion
        }

        protected void SaveSessionToFile(String path)
        {
            _instrument.WriteToLog(">>", string.Format("ExecutionEngine.SaveSessionToFile(\"{0}\")", path), _instrument.SerialNumber);
            var tempSessionFile = Path.Combine(path, "Session.xml");
            // The dirty flag is cleared before saving, so the saved session reads as not dirty.
            _session.IsDirty = false;
            // Each written file's hash is stored in the container. Header.xml is saved last so
            // that it carries these hashes.
            _sessionContainer.SessionHash = _session.DcSaveToFileAndHash(tempSessionFile, _catalog.GetAllTypes(), false);
            if (_isDdeVersion)
            {
                if (_session.HasAuditTrails())
                {
                _sessionContainer.AuditTrailHash = _session.GetAuditTrail().DcSaveToFileAndHash(Path.Combine(path, "AuditTrail.xml"), _catalog.GetAllTypes(), false);
                }
                if (_session.HasSignatures())
                {
                    _sessionContainer.SignatureHash = _session.GetSignatureContainer().DcSaveToFileAndHash(Path.Combine(path, "Signatures.xml"), _catalog.GetAllTypes(), false);
                }
            }
            var tempSessionContainerFile = Path.Combine(path, "Header.xml");
            // Called before the header save, which is given the IntGuidPair type as an extra known
            // type.
            _sessionContainer.DictionariesToList();
            _sessionContainer.XmlSaveToFileAndHash(tempSessionContainerFile, new []{typeof(SessionContainer.IntGuidPair)}, false);
        }

        protected void PersistResponse(IResponse response)
        {
            // Responses outside a persisting session are ignored.
            if (_session == null)
            {
                return;
            }

            // A response can carry a measurement, a run-log entry, both or neither, and each is
            // routed separately.
            if (response.MeasurementData != null)
            {
                _measurementPersistQueue.Enqueue(response.MeasurementData);
                _measurementPersistEvent.Set();
            }
            if (response.RunLogData != null)
            {
                PersistRunLog(response.RunLogData);
            }
        }

        /// <summary>
        /// The mapped ExecutionLog is added to the session synchronously, while the raw entry is
        /// queued for the file writer. The session therefore sees the entry before it is written to
        /// the file.
        /// </summary>
        protected void PersistRunLog(IRunLogData runLogData)
        {
            if (runLogData == null)
            {
                return;
            } 
            if (_session != null)
            {
                if (_session.ExecutionLogs == null)
                {
                    _session.ExecutionLogs = new List<ExecutionLog>();
                }
                _session.ExecutionLogs.Add(MapToData(runLogData));
                _runLogPersistQueue.Enqueue(runLogData);
                _runLogPersistEvent.Set();
            }
            else
            {
                _instrument.WriteToLog(">>",
                    "ExecutionEngine.PersistRunLog() _session is already null",
                    _instrument.SerialNumber);
            }
        }

        /// <summary>
        /// Persists the abort response's run-log entry, adds an audit entry when _isDdeVersion is
        /// set, and marks the session Aborted before the normal end. EndPersisting then adds
        /// Finished too, so an aborted session ends with both flags.
        /// </summary>
        protected virtual void EndPersistingAfterAbort(SessionAbortedEventArgs ea)
        {
            _instrument.WriteToLog(">>", "ExecutionEngine.EndPersistingAfterAbort()",
                _instrument.SerialNumber);
            if (ea.Reponse != null)
            {
                PersistRunLog(ea.Reponse.RunLogData);
            }
            if (_session != null)
            {
                if (_isDdeVersion)
                {
                    var auditSession = SessionTracker.CreateCommentEntry(_session, _session.ExecutedBy, Platform_ExecutionEngine.AuditTrailRunAborted, true, AuditTrailActionType.Aborted);
                    _session.AddAuditTrailSession(auditSession);
                }
                _session.State |= SessionState.Aborted;
            }
            EndPersisting();
        }

        /// <summary>
        /// The measurement writer is stopped and awaited before the run-log writer.
        /// </summary>
        protected void EndPersisting()
        {
            _instrument.WriteToLog(">>",
                        "ExecutionEngine.EndPersisting() - STOP measurement and log persisting task.",
                        _instrument.SerialNumber);

            #region measurement persist task

            // Once a source is set to null, a later call skips stopping the tasks. Once _session
            // is null, it also skips the save. This makes a second EndPersisting call, for example
            // after an EAK-driven abort end, a no-op apart from logging.
            if (_measurementPersistCancellationSource != null)
            {
                _measurementPersistCancellationSource.Cancel();
                if (_measurementPersistTask != null)
                {
                    _measurementPersistTask.Wait();
                    _measurementPersistTask = null;
                }
                _measurementPersistCancellationSource = null;
            }
            #endregion

            _instrument.WriteToLog(">>",
                        "ExecutionEngine.EndPersisting() - measurement persisting task STOPPED.",
                        _instrument.SerialNumber);

            #region run log persist task

            if (_runLogPersistCancellationSource != null)
            {
                _runLogPersistCancellationSource.Cancel();
                if (_runLogPersistTask != null)
                {
                    _runLogPersistTask.Wait();
                    _runLogPersistTask = null;
                }
                _runLogPersistCancellationSource = null;
            }
            #endregion
            _instrument.WriteToLog(">>",
                        "ExecutionEngine.EndPersisting() - execution log persisting task STOPPED.",
                        _instrument.SerialNumber);

            if (_session != null)
            {
                // The end time, the Finished flag and, when _isDdeVersion is set, the audit entry
                // are all added before the final Session.xml save below, so the saved file
                // includes them.
                _session.ExecutionEnd = DateTime.UtcNow;
                _session.State |= SessionState.Finished;

                if (_isDdeVersion)
                {
                    var auditSession = SessionTracker.CreateCommentEntry(_session, _session.ExecutedBy, Platform_ExecutionEngine.AuditTrailRunEnded, true, AuditTrailActionType.FinishExecuteSession);
                    _session.AddAuditTrailSession(auditSession);
                }

                // Save session to original location 
                var path = _session.GetLoadedPath();
                var folderDisappeared = false;
                var errorMsg = String.Empty;
                _instrument.WriteToLog(">>",
                    string.Format("ExecutionEngine.EndPersisting() - Check file \"{0}\" existence.", path),
                    _instrument.SerialNumber);
                var fi = new FileInfo(path);
                // If the original folder still exists, the old file is deleted so the zip is
                // written fresh. Otherwise the file goes to a recovery folder, the session's
                // loaded path points there, and an error event is raised at the end.
                if (Directory.Exists(fi.Directory.FullName))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path); // Throw away old file
                    }
                }
                else
                {
                    var savePath =
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                            string.Format(@"Brimerel\MIP\ExecutionRecoveredFiles\{0}", _isDdeVersion ? "DDE" : "RE"));
                    Directory.CreateDirectory(savePath);
                    path = Path.Combine(savePath, fi.Name);
                    
                    // Update loaded path in session
                    _session.SetLoadedPath(path);
                    folderDisappeared = true;
                    
                    // The message is formatted with the vanished directory and the new path.
                    errorMsg = String.Format(Platform_ExecutionEngine.ErrorMsgFolderDisappeared, fi.DirectoryName, path);
                    if (_isDdeVersion)
                    {
                        var auditTrailSession = SessionTracker.CreateCommentEntry(_session, _session.ExecutedBy, errorMsg, true);
                        _session.AddAuditTrailSession(auditTrailSession);
                    }
                }
                _instrument.WriteToLog(">>",
                        "ExecutionEngine.EndPersisting() - set logs and meas to null.",
                        _instrument.SerialNumber);
                // Set to null where not already null
                var logs = _session.ExecutionLogs;
                _session.ExecutionLogs = null;
                var results = _session.Results;
                _session.Results = null;
                // Rewrites Session.xml and Header.xml, now with the measurement and log hashes set
                // by the stopped writers.
                SaveSessionToFile(_sessionContainer.TempFolder);
                _session.ExecutionLogs = logs;
                _session.Results = results;

                _instrument.WriteToLog(">>",
                        "ExecutionEngine.EndPersisting() - set logs and meas back as they were.",
                        _instrument.SerialNumber);
                _instrument.WriteToLog(">>",
                    string.Format("ExecutionEngine.EndPersisting() - Add session, logs and meas to \"{0}\"", path),
                    _instrument.SerialNumber);
                // Every file in the temp folder becomes an entry of the archive at the session's
                // path.
                var z = new C1.C1Zip.C1ZipFile(path);
                var files = Directory.GetFiles(_sessionContainer.TempFolder);
                foreach (var file in files)
                {
                    z.Entries.Add(file);
                }

                _instrument.WriteToLog(">>",
                    "ExecutionEngine.EndPersisting() - calculate crc32",
                    _instrument.SerialNumber);
                uint crcHash;
                // The CRC is stored on the session only when the calculation succeeds.
                if (SerializationMethods.CalculateCrc(z, out crcHash))
                {
                    _session.SetCrc32(crcHash);
                }

                _instrument.WriteToLog(">>",
                    string.Format("ExecutionEngine.EndPersisting() - delete tmp files \"{0}\"", _sessionContainer.TempFolder),
                    _instrument.SerialNumber);
                var di = new DirectoryInfo(_sessionContainer.TempFolder);
                // Deletes the temp folder and all its files, which now live in the archive.
                di.Delete(true);
                if (folderDisappeared)
                {
                    // Raised only after the archive is written, so the message points to a file
                    // that exists.
                    var ea = new ExecutionErrorEventArgs { ErrorMessage = errorMsg, Time = DateTime.UtcNow };
                    this.HandleEventAsync(this, ea, ExecutionError);
                }
            }
            // From here on, PersistRunLog logs that the session is already null instead of
            // queuing.
            _session = null;
            _sessionContainer = null;
        }

        private void ExecuteStep(IExecutableStep step)
        {
            // A user-action step sends no command, so its StepStarted is raised here and the step
            // waits for HandleUserAction.
            if (step.IsUserAction)
            {
                if (step.DomainStep != null && step.DomainStep.Id != default(Guid))
                {
                    var e = new StepStartedEventArgs
                    {
                        DomainStepId = step.DomainStep.Id,
                        StartTime = DateTime.UtcNow
                    };
                    HandleRunLogData(this, e);
                    this.HandleEvent(e, StepStarted);
                }
                var action = step.GetUserAction();
                StartUserAction(action);
            }
            else
            {
                // Any other step is mapped into commands. The step is completed by the replies
                // handled in HandleResponse.
                var commands = _mapper.Map(step);
                ExecuteCommands(commands);
            }
        }

        private void SetInstrumentCommandEvents(IInstrumentCommand command)
        {
            // A timed-out command leaves the sent list. A ConSk timeout while connected but before
            // the handshake is done aborts the run and reports a failed, timed-out handshake. That
            // report is raised synchronously and with no EAK, unlike FireHandshakeDoneEvent.
            command.TimeOutElapsed += (s, e) =>
                {
                    var cmd = s as IInstrumentCommand;
                    lock (_sentCommands)
                    {
                        _sentCommands.Remove(cmd);
                    }
                    if(IsConnected() && !TakingCommands() && cmd.CommandType == CommandType.ConSk) // Timeout of ConSk while _mapper.IsConnected() == true gives HandshakeDone with TimedOut and abort.
                    {
                        Abort(AbortType.Error);
                        HandshakeDone?.Invoke(
                            this, 
                            new HandshakeDoneEventArgs
                            {
                                StartupChecksOk = false,
                                Success = false,
                                TimeOut = true
                            });
                    }
                };
            // Registering at Executing, not at queueing, means only commands actually started can
            // match replies.
            command.Executing += (s, e) =>
                {
                    var cmd = s as IInstrumentCommand;
                    lock (_sentCommands)
                    {
                        _sentCommands.Add(cmd);
                    }
                };
            command.CommandSent += (s, e) =>
                {

                };
            // An executed command leaves the sent list, so Executing() stops counting it.
            command.Executed += (s, e) =>
                {
                    var cmd = s as IInstrumentCommand;
                    lock (_sentCommands)
                    {
                        _sentCommands.Remove(cmd);
                    }
                };
        }

        private void GetNextStep()
        {
            // A paused engine writes an error-severity run-log entry and stays on the current
            // step. PauseExecution(false) calls this method again to continue.
            if (_pauseExecution)
            {
                var ea = new ExecutionErrorEventArgs
                    {
                        ErrorMessage = "Execution paused by an automatic interface. Results after this are not reliable",
                        Time = DateTime.UtcNow
                    };
                HandleRunLogData(this,ea);
                return;
            }

            // When the runner returns no further step, nothing more is queued. The end of the
            // session then comes through the runner's SessionExecuted event.
            IExecutableStep step = _protocolRunner.GetNextStep();
            if (step != null)
            {
                ExecuteStep(step);
            }
        }

        /// <summary>
        /// The handler runs on a pool thread, so the caller does not wait for it. Its order
        /// relative to synchronously raised events is not fixed.
        /// </summary>
        private void HandleEventAsync<T>(object sender, T ea, EventHandler<T> handler)
        {
            if (handler != null)
                Task.Factory.StartNew(() => handler(sender, ea));
        }

        /// <summary>
        /// Raises synchronously with the engine as sender.
        /// </summary>
        private void HandleEvent<T>(T ea, EventHandler<T> eventHandler)
        {
            if (eventHandler != null)
            {
                eventHandler(this, ea);
            }
        }

        /// <summary>
        /// Raises synchronously with the given sender, which lets run-log events keep the original
        /// source as sender.
        /// </summary>
        private void HandleEvent<T>(object sender, T ea, EventHandler<T> eventHandler)
        {
            if (eventHandler != null)
            {
                eventHandler(sender, ea);
            }
        }
        
        /// <summary>
        /// Every entry gets a new Guid. Severity and message type are stored as integers.
        /// </summary>
        private ExecutionLog MapToData(IRunLogData runLogData)
        {
            ExecutionLog executionLog = new ExecutionLog
            {
                Id = Guid.NewGuid(),
                Session = _session,
                User = _session.User,
                EntryTime = runLogData.Time,
                Severity = (int)runLogData.Severity,
                MessageType = (int)runLogData.Type,
                IsControlStep = runLogData.IsControlStep
            };
            // Set step if defined and not for "MessageType.UserAction" 
            if(runLogData.StepId != Guid.Empty && runLogData.Type != MessageType.UserAction)
            {
                executionLog.StepId = runLogData.StepId;
            }
            executionLog.Message = runLogData.Message;
            return executionLog;
        }

        private void AddResult(IMeasurementData mData)
        {
            // Create the result instance
            var well = _session.PlateLayout.Plates.First(p => p.Id == mData.PlateId).Wells.First(w => w.WellLocationX == mData.WellX && w.WellLocationY == mData.WellY);
            var protocolStep = _session.Protocol.ProtocolSteps.First(ps => ps.Id == mData.StepID);
            var result = new Result
            {
                Id = mData.ResultId,
                ResultIndex = mData.ResultIndex,
                Well = well,
                ProtocolStep = protocolStep,
                EmissionWavelength = mData.EmissionWavelength,
                ExcitationWavelength = mData.ExcitationWavelength,
                MeasurementValue = mData.MeasurementValue,
                WellPointX = mData.WellPointX,
                WellPointY = mData.WellPointY,
                RelativeMeasurementTime = mData.RelativeMeasurementTime,
                Iteration = mData.Iteration,
                Saturation = mData.Saturation,
                NoFilterUsed = mData.NoFilterUsed,
                Disabled = false,
                DecayTime = mData.DecayTime,
                Polarisation = mData.Polarisation,
                GFactor = mData.GFactor
            };

            // The list is recreated if it is null, so a result is never lost to a missing list.
            if (_session.Results == null)
            {
                _session.Results = new List<Result>();
            }
            _session.Results.Add(result);
        }
    }

    
}
