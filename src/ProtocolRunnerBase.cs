using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.Resources;
using static System.DateTime;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    /// Base class for all runners.
    /// </summary>
    public abstract class ProtocolRunnerBase : IProtocolRunner
    {
        #region Fields

        /// <summary>
        /// The default number of timers
        /// </summary>
        private const uint DEFAULT_NUMBER_OF_TIMERS = 5;
        /// <summary>
        /// The default timer reserved for command steps
        /// </summary>
        private const uint DEFAULT_TIMER_RESERVED_FOR_COMMAND_STEPS = 1;
        /// <summary>
        /// The _aborted
        /// </summary>
        private bool _aborted;
        #endregion Fields

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtocolRunnerBase"/> class.
        /// </summary>
        public ProtocolRunnerBase()
        {
            this.ProtocolFinalizationCmds = new Queue<IExecutableStep>();
            this.PlateInSteps = new List<IExecutableStep>();
            this.PlateOutSteps = new List<IExecutableStep>();
            this.ControlStepStack = new Stack<ExecPackage>();
            this.ExecutableNodeQueue = new Queue<ExecutableProtocolTreeNode>();
            this.ExecutableSteps = new ConcurrentStackQueue<IExecutableStep>();
            this.Timers = new InstrumentTimerManager();
            this.AbortedTokenSource = null;
        }

        #region Events

        /// <summary>
        /// Occurs when [session started].
        /// </summary>
        public event EventHandler<SessionStartedEventArgs> SessionStarted;

        /// <summary>
        /// Occurs when [session executed].
        /// </summary>
        public event EventHandler<SessionExecutedEventArgs> SessionExecuted;

        /// <summary>
        /// Occurs when [execution error].
        /// </summary>
        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        /// <summary>
        /// Occurs when [step started].
        /// </summary>
        public event EventHandler<StepStartedEventArgs> StepStarted;

        /// <summary>
        /// Occurs when [step ended].
        /// </summary>
        public event EventHandler<StepEndedEventArgs> StepEnded;

        /// <summary>
        /// Occurs when [duration wait].
        /// </summary>
        public event EventHandler<DurationWaitEventArgs> DurationWait;

        /// <summary>
        /// Occurs when [session aborted].
        /// </summary>
        public event EventHandler<SessionAbortedEventArgs> SessionAborted;

        /// <summary>
        /// Occurs when [current loop iteration].
        /// </summary>
        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;
        #endregion Events

        #region Properties

        /// <summary>
        /// Gets or sets the plate layout.
        /// </summary>
        /// <value>
        /// The plate layout.
        /// </value>
        public PlateLayout PlateLayout { get; set; }

        /// <summary>
        /// Gets the current executable step.
        /// </summary>
        /// <value>
        /// The current executable step.
        /// </value>
        protected IExecutableStep CurrentExecutableStep { get; private set; }

        /// <summary>
        /// Gets the tree.
        /// </summary>
        /// <value>
        /// The tree.
        /// </value>
        protected ExecutableProtocolTree Tree { get; private set; }

        /// <summary>
        /// Gets the protocol finalization commands.
        /// </summary>
        /// <value>
        /// The protocol finalization commands.
        /// </value>
        protected Queue<IExecutableStep> ProtocolFinalizationCmds { get; private set; }

        /// <summary>
        /// Gets the plate in steps.
        /// </summary>
        /// <value>
        /// The plate in steps.
        /// </value>
        protected List<IExecutableStep> PlateInSteps { get; private set; }

        /// <summary>
        /// Gets the plate out steps.
        /// </summary>
        /// <value>
        /// The plate out steps.
        /// </value>
        protected List<IExecutableStep> PlateOutSteps { get; private set; }

        /// <summary>
        /// Gets or sets the layout data.
        /// </summary>
        /// <value>
        /// The layout data.
        /// </value>
        protected LayoutData LayoutData { get; set; }

        /// <summary>
        /// Gets the control steps.
        /// </summary>
        /// <value>
        /// The control steps.
        /// </value>
        protected Stack<ExecPackage> ControlStepStack { get; private set; }

        /// <summary>
        /// Gets the executable node queue.
        /// </summary>
        /// <value>
        /// The executable node queue.
        /// </value>
        protected Queue<ExecutableProtocolTreeNode> ExecutableNodeQueue { get; private set; }

        /// <summary>
        /// Gets the executable steps.
        /// </summary>
        /// <value>
        /// The executable steps.
        /// </value>
        protected ConcurrentStackQueue<IExecutableStep> ExecutableSteps { get; private set; }

        /// <summary>
        /// Gets the timers.
        /// </summary>
        /// <value>
        /// The timers.
        /// </value>
        protected InstrumentTimerManager Timers { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether [leave plate in after execution].Goes to true only if calibration or background scan is used
        /// </summary>
        /// <value>
        ///   <c>true</c> if [leave plate in after execution]; otherwise, <c>false</c>.
        /// </value>
        protected bool LeavePlateInAfterExecution { get; set; }

        /// <summary>
        /// Gets or sets the aborted token source.
        /// </summary>
        /// <value>
        /// The aborted token source.
        /// </value>
        protected CancellationTokenSource AbortedTokenSource { get; set; }
        #endregion Properties

        /// <summary>
        /// Gets the number of timers.
        /// </summary>
        /// <value>
        /// The number of timers.
        /// </value>
        protected virtual uint NumberOfTimers => DEFAULT_NUMBER_OF_TIMERS;

        /// <summary>
        /// Gets the command step timer.
        /// </summary>
        /// <value>
        /// The command step timer.
        /// </value>
        protected virtual uint CommandStepTimer => DEFAULT_TIMER_RESERVED_FOR_COMMAND_STEPS;

        /// <summary>
        /// Initializes the execution.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="leavePlateInAfterExecution">if set to <c>true</c> [leave plate in after execution].</param>
    /// <param name="trayZHeight">Height of the tray z.</param>
        /// <param name="useOpticalResponseCorrection">if set to <c>true</c> [use optical response correction].</param>
    /// <param name="checkPlateInserted">if set to <c>true</c> [check plate is inserted].</param>
        /// <returns></returns>
        public virtual bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false)
        {
            throw new NotImplementedException("Not implemented in base class.");
        }

        /// <summary>
        /// Aborts this instance.
        /// </summary>
        public virtual void Abort(AbortType abortType, IResponse response = null)
        {
            // Clearing the current step makes IsRunning return false at once; its listeners go
            // first, as GetNextStep no longer sees it.
            this.DetachListeners(this.CurrentExecutableStep);
            this.CurrentExecutableStep = null;
            this._aborted = true;
            if (this.AbortedTokenSource != null)
            {
                // Cancels the token that was handed to the step during the most recent
                // HandleReply.
                this.AbortedTokenSource.Cancel();
            }
 
            switch (abortType)
            {
                // User aborts and timeouts raise no SessionAborted event here; every other abort
                // type does.
                case AbortType.UserActionAbort:
                case AbortType.Timeout:
                    break;
                default:
                    this.FireSessionAbortedEvent(abortType, UtcNow, response);
                    break;
            }
        }

        /// <summary>
        /// Handles the connection lost.
        /// </summary>
        public virtual void HandleConnectionLost()
        {
        }

        /// <summary>
        /// Gets the current step from the queue without discarding it.
        /// </summary>
        /// <returns>
        /// IExecutableStep, null if there are no more steps.
        /// </returns>
        public IExecutableStep GetCurrentStep()
        {
            return this.CurrentExecutableStep;
        }

        /// <summary>
        /// Determines whether this instance is running.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsRunning()
        {
            return this.GetCurrentStep() != null;
        }

        /// <summary>
        /// Adds the first.
        /// </summary>
        /// <param name="steps">The steps.</param>
        public void AddFirst(IEnumerable<IExecutableStep> steps)
        {
            this.ExecutableSteps.AddFirst(steps);
        }

        /// <summary>
        /// Adds the first.
        /// </summary>
        /// <param name="step">The step.</param>
        public void AddFirst(IExecutableStep step)
        {
            this.ExecutableSteps.AddFirst(step);
        }

        /// <summary>
        /// Adds the last.
        /// </summary>
        /// <param name="steps">The steps.</param>
        public void AddLast(IEnumerable<IExecutableStep> steps)
        {
            this.ExecutableSteps.AddLast(steps);
        }

        /// <summary>
        /// Adds the last.
        /// </summary>
        /// <param name="step">The step.</param>
        public void AddLast(IExecutableStep step)
        {
            this.ExecutableSteps.AddLast(step);
        }

        /// <summary>
        /// Gets the next step.
        /// </summary>
        /// <returns></returns>
        public IExecutableStep GetNextStep()
        {
            // Listeners of the previous step are removed before any return, so an aborted session
            // keeps no subscriptions.
            this.DetachListeners(this.GetCurrentStep());
            // After an abort no further step is handed out and SessionExecuted is not raised.
            if (this._aborted)
            {
                return null;
            }
            var nextStep = this.GetNextExecutableStep();
            if (nextStep == null)
            {
                // Reaching the end always reports success; a failure has to be signalled through
                // abort or error events.
                this.FireSessionExecutedEvent(true, UtcNow);
            }
            this.CurrentExecutableStep = nextStep;
            this.AttachListeners(this.GetCurrentStep());
            return nextStep;
        }

        /// <summary>
        /// Gets the next command.
        /// </summary>
        /// <param name="requestId">The request identifier.</param>
        /// <returns></returns>
        public virtual ICommandInformation GetNextCommand(int requestId)
        {
            return null;
        }

        /// <summary>
        /// Determines whether [has next command].
        /// </summary>
        /// <returns></returns>
        public virtual bool HasNextCommand()
        {
            return false;
        }

        /// <summary>
        /// Determines whether a user action is awaited.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsWaitingUserAction()
        {
            return false;
        }

        /// <summary>
        /// Handles the user action.
        /// </summary>
        /// <param name="userActionPackage">The user action package.</param>
        public virtual void HandleUserAction(IUserActionPackage userActionPackage)
        {
        }

        /// <summary>
        /// Gets the user action package.
        /// </summary>
        /// <returns></returns>
        public virtual IUserActionPackage GetUserActionPackage()
        {
            return null;
        }

        /// <summary>
        /// Handles the reply.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        public virtual bool HandleReply(IResponse response)
        {
            var currentStep = this.GetCurrentStep();
            if (currentStep != null)
            {
                // A new token source is made for each reply, so Abort only cancels the reply being
                // handled now.
                this.AbortedTokenSource = new CancellationTokenSource();
                var retVal = currentStep.HandleReply(response, this.AbortedTokenSource.Token);
                // Optional steps are queued in front of everything else and only when the reply
                // was accepted.
                if (retVal && currentStep.HasOptionalSteps(out var steps))
                {
                    this.AddFirst(steps);
                }
                return retVal;
            }
            return false;
        }

        #region Protected definitions

        /// <summary>
        /// Determines whether [is background shake] [the specified step].
        /// </summary>
        /// <param name="step">The step.</param>
        /// <returns>
        ///   <c>true</c> if [is background shake] [the specified step]; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.Exception">Not a loop step</exception>
        protected static bool IsBackgroundShake(IProtocolStep step)
        {
            if (step is IKineticLoopStep loopStep)
            {
                if (loopStep.BackGroundShake.HasValue)
                {
                    return loopStep.BackGroundShake.Value;
                }
                return false;
            }
            throw new Exception("Not a loop step");
        }

        /// <summary>
        /// Gets the number of iterations.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">
        /// Kinetic loop count has no value.
        /// or
        /// Not a loop step
        /// </exception>
        protected static uint GetNumberOfIterations(IProtocolStep step)
        {
            if (step is IKineticLoopStep loopStep)
            {
                if (loopStep.LoopCount.HasValue)
                {
                    // A negative LoopCount turns into a very large uint through this cast.
                    return (uint)loopStep.LoopCount.Value;
                }
                throw new ArgumentException("Kinetic loop count has no value.");
            }
            throw new ArgumentException("Not a loop step");
        }

        /// <summary>
        /// Gets the iteration interval.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Not a loop step</exception>
        protected static TimeSpan GetIterationInterval(IProtocolStep step)
        {
            if (step is IKineticLoopStep kls)
            {
                if (kls.IterationInterval.HasValue)
                {
                    return kls.IterationInterval.Value;
                }
                // A missing interval counts as no interval, so iterations run back to back.
                return TimeSpan.Zero;
            }
            throw new Exception("Not a loop step");
        }

        /// <summary>
        /// Determines whether [is kinetic loop time limited].
        /// </summary>
        /// <param name="step">The step.</param>
        /// <returns>
        ///   <c>true</c> if [is kinetic loop time limited] [the specified step]; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.ArgumentException">Not a loop step</exception>
        protected static bool IsKineticLoopTimeLimited(IProtocolStep step)
        {
            if (step is IKineticLoopStep kls)
            {
                if (kls.TotalDuration.HasValue)
                {
                    // A zero or negative TotalDuration counts as not time limited.
                    if (kls.TotalDuration.Value > TimeSpan.Zero)
                    {
                        return true;
                    }
                }
                return false;
            }
            throw new ArgumentException("Not a loop step");
        }

        /// <summary>
        /// Gets the kinetic loop total duration.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <returns></returns>
        protected static TimeSpan GetKineticLoopTotaltime(ExecPackage package)
        {
            return GetKineticLoopTotaltime(package.ExecutionNode.Step);
        }

        /// <summary>
        /// Gets the kinetic loop total time.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// Not a loop step
        /// or
        /// Not total time set
        /// </exception>
        protected static TimeSpan GetKineticLoopTotaltime(IProtocolStep step)
        {
            if (step is IKineticLoopStep kinetic)
            {
                if (kinetic.TotalDuration.HasValue)
                {
                    return kinetic.TotalDuration.Value;
                }
                throw new Exception("Not total time set");
            }
            throw new Exception("Not a loop step");
        }

        /// <summary>
        /// Initializes the protocol.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        protected virtual bool InitProtocol(Protocol protocol)
        {
            this.Tree = ExecutableProtocolTreeBuilder.BuildTree(protocol);
            // Timers have to be initialized before any loop tries to allocate one through
            // SetTimerToPackage.
            this.Timers.InitializeInstrumentTimers(this.NumberOfTimers, this.CommandStepTimer);
            this.FireSessionStartedEvent(UtcNow);
            return true;
        }

        /// <summary>
        /// Clears the collections.
        /// </summary>
        protected void ClearCollections()
        {
            // Resets the aborted flag so the runner can be used for another session.
            this._aborted = false;
            this.ProtocolFinalizationCmds.Clear();
            this.PlateInSteps.Clear();
            this.PlateOutSteps.Clear();
            this.ControlStepStack.Clear();
            this.ExecutableNodeQueue.Clear();
            this.ExecutableSteps.Clear();
        }

        /// <summary>
        /// Fires the current loop iteration event.
        /// </summary>
        /// <param name="ea">The ea.</param>
        protected void FireCurrentLoopIterationEvent(StepIterationChangedEventArgs ea)
        {
            this.CurrentLoopIteration?.Invoke(this, ea);
        }

        /// <summary>
        /// Fires the step started event.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="dateTime">The date time.</param>
        /// <param name="isTimeLimited">if set to <c>true</c> [is time limited].</param>
        /// <param name="timeLeft">The time left.</param>
        protected void FireStepStartedEvent(IProtocolStep step, DateTime dateTime, bool isTimeLimited = false, TimeSpan timeLeft = default)
        {
            // The handler is copied first, so an unsubscribe between the null check and Invoke
            // cannot raise a null reference.
            var handler = this.StepStarted;
            if (handler != null)
            {
                var args = new StepStartedEventArgs
                {
                    StartTime = dateTime,
                    DomainStepId = step.Id,
                    IsControlStep = step.Type.IsControlStepType()
                };
                if (isTimeLimited)
                {
                    args.IsTimeLimited = true;
                    args.TimeLeft = timeLeft;
                }
                handler.Invoke(this, args);
            }
        }

        /// <summary>
        /// Fires the step ended event.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="dateTime">The date time.</param>
        protected void FireStepEndedEvent(IProtocolStep step, DateTime dateTime)
        {
            this.StepEnded?.Invoke(this, new StepEndedEventArgs
            {
                EndTime = dateTime,
                DomainStepId = step.Id,
                IsControlStep = step.Type.IsControlStepType()
            });
        }

        /// <summary>
        /// Fires the session started event.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        protected void FireSessionStartedEvent(DateTime dateTime)
        {
            this.SessionStarted?.Invoke(this, new SessionStartedEventArgs { StartTime = dateTime });
        }

        /// <summary>
        /// Fires the session executed event.
        /// </summary>
        /// <param name="success">if set to <c>true</c> [success].</param>
        /// <param name="dateTime">The date time.</param>
        protected void FireSessionExecutedEvent(bool success, DateTime dateTime)
        {
            this.SessionExecuted?.Invoke(this, new SessionExecutedEventArgs { Success = success, EndTime = dateTime });
        }

        /// <summary>
        /// Fires the session aborted event.
        /// </summary>
        /// <param name="abortType">Type of the abort.</param>
        /// <param name="dateTime">The date time.</param>
        /// <param name="response">The response.</param>
        protected virtual void FireSessionAbortedEvent(AbortType abortType, DateTime dateTime, IResponse response)
        {
            var e = new SessionAbortedEventArgs { Time = dateTime };
            if (response != null)
            {
                // The response is changed in place into an informational error entry with the
                // connection-lost message, whatever the abort type.
                response.IsOnlyInfo = true;
                response.HasData = false;
                response.IsCompleted = false;
                response.IsExecuting = true;
                response.RunLogData = new RunLogData
                {
                    Severity = Severity.Error,
                    Time = UtcNow,
                    StepId = Guid.Empty,
                    Message = Platform_Domain.RunLogMsgTxtConnectionLost,
                    Type = MessageType.Normal
                };
                e.Reponse = response;
            }
            this.FireSessionAbortedEvent(e);
        }

        /// <summary>
        /// Fires the session aborted event.
        /// </summary>
        /// <param name="e">The <see cref="SessionAbortedEventArgs"/> instance containing the event data.</param>
        protected void FireSessionAbortedEvent(SessionAbortedEventArgs e)
        {
            this.SessionAborted?.Invoke(this, e);
        }

        /// <summary>
        /// Fires the execution error event.
        /// </summary>
        /// <param name="e">The <see cref="ExecutionErrorEventArgs"/> instance containing the event data.</param>
        protected void FireExecutionErrorEvent(ExecutionErrorEventArgs e)
        {
            this.ExecutionError?.Invoke(this, e);
        }

        /// <summary>
        /// Handles the duration.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="started">The started.</param>
        protected void HandleDuration(IProtocolStep step, DateTime started)
        {
            if (step.Duration.HasValue)
            {
                var timeLasted = UtcNow - started;
                // With a 10 s Duration and 4 s already used, the wait is 6 s; a step that overran
                // its Duration is not waited on.
                var timeLeft = step.Duration.Value - timeLasted;
                if (timeLeft > TimeSpan.Zero)
                {
                    this.DurationWait?.Invoke(this, new DurationWaitEventArgs { Wait = timeLeft, DomainStepId = step.Id });
                    // Blocks synchronously on the delay; a wait longer than about 24.8 days
                    // overflows the int millisecond count.
                    this.Wait((int)timeLeft.TotalMilliseconds).Wait();
                }
            }
        }

        /// <summary>
        /// Waits the specified delay.
        /// </summary>
        /// <param name="delay">The delay.</param>
        /// <returns></returns>
        protected async Task<int> Wait(int delay)
        {
            await Task.Delay(delay);
            return 0;
        }

        /// <summary>
        /// Initializes the loop step
        /// </summary>
        /// <param name="node"></param>
        protected virtual void InitLoopStep(ExecutableProtocolTreeNode node)
        {
            // A loop with zero iterations or no children is skipped entirely: no package is pushed
            // and no start event fires.
            if (GetNumberOfIterations(node.Step) > 0 && node.Children.Count > 0)
            {
                var kineticStep = node.Step as IKineticLoopStep;

                // Handle background shake
                this.HandleBackGroundShake(kineticStep, true);

                // A loop whose only child is a measurement is handed to the instrument as a single
                // step, so no package is pushed and the shake is switched off right after it.
                if (this.IsLoopHandledByInstrument(node))
                {
                    this.CreateInstrumentKineticLoopStep(node);
                    this.HandleBackGroundShake(kineticStep, false);
                    return;
                }

                var package = new ExecPackage
                {
                    ExecutionNode = node,
                    CompletedIterations = 0,
                    LastMeasurementDuration = TimeSpan.Zero,
                    Timer = 0,
                    ExecutionQueue = new Queue<ExecutableProtocolTreeNode>(node.Children)
                };
                // The package must be on the stack before calibrations and the timer are set up,
                // because both act on the current package.
                this.ControlStepStack.Push(package);
                this.HandleCalibrations(false, package, true, true);
                // The timer is started before the first body steps are queued, so the interval is
                // counted from the start of iteration 0.
                this.SetInstrumentTimer(package, GetIterationInterval(package.ExecutionNode.Step));

                //If there are some first steps to be executed (after the first iteration)
                this.GetNextStepFromExecutableNodeQueue(package.ExecutionQueue);

                package.CurrentIterationStartTime = package.StepStartTime = UtcNow;
                this.FireStepStartedEvent(node.Step, package.StepStartTime, false, TimeSpan.Zero);
                // CompletedIterations is 0 here, so the first iteration is reported as 0.
                this.NotifyKineticLoopIteration(kineticStep, (int)package.CompletedIterations, false, TimeSpan.Zero, (int)GetNumberOfIterations(node.Step));
            }
        }

        /// <summary>
        /// Handles the loop step
        /// </summary>
        /// <returns>True, if gone forward in tree, false otherwise</returns>
        protected virtual bool HandleLoopStep()
        {
            var hasGoneForwardInTree = false;
            // Only called while a loop package is on top of the stack.
            var package = this.ControlStepStack.Peek();
            // Body nodes are drained first; the iteration counter only advances once the whole
            // body has been queued and run.
            if (package.ExecutionQueue.Count > 0)
            {
                this.GetNextStepFromExecutableNodeQueue(package.ExecutionQueue);
            }
            else
            {
                package.CompletedIterations++;
                // With a loop count of 3 the package is popped after the third body pass, when
                // CompletedIterations reaches 3.
                if (package.CompletedIterations >= GetNumberOfIterations(package.ExecutionNode.Step))
                {
                    // Timer 0 means no instrument timer was ever taken, because the interval was
                    // zero, so there is nothing to release.
                    if (package.Timer > 0)
                    {
                        this.Timers.ReleaseTimer(package.Timer);
                    }
                    this.ControlStepStack.Pop();
                    // Blocks the calling thread until the step's Duration has passed since the
                    // loop started.
                    this.HandleDuration(package.ExecutionNode.Step, package.StepStartTime);
                    this.HandleBackGroundShake(package.ExecutionNode.Step as IKineticLoopStep, false);
                    this.HandleCalibrations(true);
                    hasGoneForwardInTree = true;
                    this.FireStepEndedEvent(package.ExecutionNode.Step, UtcNow);
                    // Iteration -1 tells listeners that the loop has ended.
                    this.NotifyKineticLoopIteration(package.ExecutionNode.Step, -1, false, TimeSpan.Zero);
                }
                else
                {
                    var interval = GetIterationInterval(package.ExecutionNode.Step);
                    // With a zero interval the next iteration starts at once, with no wait step
                    // and no restart of the timer.
                    if (interval > TimeSpan.Zero)
                    {
                        this.HandleCalibrations(true, package, true);
                        // Order matters: wait for the running timer to expire, then restart it, so
                        // each interval is measured from the previous start rather than from the
                        // end of the body.
                        this.WaitLoopInterval(package);
                        this.HandleCalibrations(false);
                        this.SetInstrumentTimer(package, interval);
                    }
                    package.CurrentIterationStartTime = UtcNow;
                    package.ExecutionQueue = new Queue<ExecutableProtocolTreeNode>(package.ExecutionNode.Children);
                    this.GetNextStepFromExecutableNodeQueue(package.ExecutionQueue);
                    this.NotifyKineticLoopIteration(package.ExecutionNode.Step, (int)package.CompletedIterations, false, TimeSpan.Zero, (int)GetNumberOfIterations(package.ExecutionNode.Step));
                }
            }
            return hasGoneForwardInTree;
        }

        /// <summary>
        /// Handles the calibrations.
        /// </summary>
        /// <param name="setAutoCalibrationOn">if set to <c>true</c> [set automatic calibration on].</param>
        /// <param name="package">The package.</param>
        /// <param name="setMeasurementMethods">if set to <c>true</c> [set measurement methods].</param>
        /// <param name="calibrate">if set to <c>true</c> [calibrate].</param>
        // ReSharper disable once UnusedParameter.Global
        protected virtual void HandleCalibrations(bool setAutoCalibrationOn, ExecPackage package = null, bool setMeasurementMethods = false, bool calibrate = false)
        {
        }

        /// <summary>
        /// Handles the background shake.
        /// </summary>
        /// <param name="loop">The loop.</param>
        /// <param name="on">if set to <c>true</c> [on].</param>
        protected void HandleBackGroundShake(IKineticLoopStep loop, bool on)
        {
            // Throws when the step is not a kinetic loop, including when it is null after the cast
            // in the callers.
            if (IsBackgroundShake(loop))
            {
                var backgroundShakeStep = this.CreateBackGroundShakeStep(loop, on);
                this.ExecutableSteps.AddLast(backgroundShakeStep);
            }
            else
            {
                // Loops without background shake always get an off command, whichever direction
                // was asked for.
                var stopCommand = this.CreateBackGroundShakeStep(loop, false);
                this.ExecutableSteps.AddLast(stopCommand);
            }
        }

        /// <summary>
        /// Waits the loop interval.
        /// </summary>
        /// <param name="package">The package.</param>
        protected virtual void WaitLoopInterval(ExecPackage package)
        {
            this.WaitInstrumentTimer(package, GetIterationInterval(package.ExecutionNode.Step));
        }

        /// <summary>
        /// Sets the instrument timer.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <param name="interval">The interval.</param>
        /// <exception cref="System.Exception">Can not set timer. Instrument has no free timers left.</exception>
        protected void SetInstrumentTimer(ExecPackage package, TimeSpan interval)
        {
            if (interval > TimeSpan.Zero)
            {
                // The timer is allocated once per package and reused on every iteration.
                if (this.SetTimerToPackage(package))
                {
                    var startStep = this.CreateWaitStep(package.ExecutionNode.Step, start: true, wait: false, timer: package.Timer, time: interval);
                    this.ExecutableSteps.AddLast(startStep);
                }
                else
                {
                    // Running out of timers aborts the protocol walk with an exception instead of
                    // running the loop without an interval.
                    throw new Exception("Can not set timer. Instrument has no free timers left.");
                }
            }
        }

        /// <summary>
        /// Waits the instrument timer.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <param name="interval">The interval.</param>
        protected void WaitInstrumentTimer(ExecPackage package, TimeSpan interval)
        {
            if (interval > TimeSpan.Zero)
            {
                // The wait step carries a zero time; it only blocks on the timer that the start
                // step already armed.
                var waitStep = this.CreateWaitStep(package.ExecutionNode.Step, start: false, wait: true, timer: package.Timer, time: TimeSpan.Zero);
                this.ExecutableSteps.AddLast(waitStep);
            }
        }

        /// <summary>
        /// Sets the timer to package.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <returns></returns>
        protected bool SetTimerToPackage(ExecPackage package)
        {
            var result = true;
            // A non-zero Timer means this package already owns a timer, so no second one is taken.
            if (package.Timer == 0)
            {
                if (this.Timers.GetFreeTimer(out var timer))
                {
                    package.Timer = timer;
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the time left.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <returns></returns>
        protected TimeSpan GetTimeLeft(ExecPackage package)
        {
            // Can be negative once the loop has run longer than its total duration; this throws
            // when the loop has no TotalDuration.
            var current = UtcNow - package.StepStartTime;
            return GetKineticLoopTotaltime(package.ExecutionNode.Step) - current;
        }

        /// <summary>
        /// Determines whether [is kinetic loop executed] [the specified package].
        /// </summary>
        /// <param name="package">The package.</param>
        /// <param name="timeLeft">The time left.</param>
        /// <returns>
        ///   <c>true</c> if [is kinetic loop executed] [the specified package]; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool IsKineticLoopExecuted(ExecPackage package, out TimeSpan timeLeft)
        {
            var result = false;
            // The base class completes on the iteration count only and always reports no time
            // left.
            if (package.CompletedIterations >= GetNumberOfIterations(package.ExecutionNode.Step))
            {
                result = true;
            }
            timeLeft = TimeSpan.Zero;
            return result;
        }

        /// <summary>
        /// Gets the current iteration.
        /// </summary>
        /// <returns></returns>
        protected uint GetCurrentIteration()
        {
            uint iteration = 0;
            // Stack enumeration goes from the top down, so this returns the innermost kinetic
            // loop's count.
            foreach (var package in this.ControlStepStack)
            {
                if (package.ExecutionNode.Step is IKineticLoopStep)
                {
                    iteration = package.CompletedIterations;
                    break;
                }
            }
            return iteration;
        }

        /// <summary>
        /// Creates the kinetic loop.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns></returns>
        protected virtual bool CreateInstrumentKineticLoopStep(ExecutableProtocolTreeNode node)
        {
            // Valid only when IsLoopHandledByInstrument returned true, which guarantees exactly
            // one child.
            var measurementStep = node.Children[0].Step;
            return this.CreateExecutableLoopStep(measurementStep, node.Step);
        }

        /// <summary>
        /// Determines whether [is loop handled by instrument] [the specified step].
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>
        ///   <c>true</c> if [is loop handled by instrument] [the specified step]; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool IsLoopHandledByInstrument(ExecutableProtocolTreeNode node)
        {
            // Only a loop with exactly one measurement child qualifies; any other body is driven
            // step by step by this runner.
            return node.Children.Count == 1 && node.Children[0].Step.Type.IsMeasurementStepType();
        }

        #region areaSteps

        /// <summary>
        /// Initializes the area step.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <exception cref="System.Exception">Not an area Step</exception>
        protected virtual void InitAreaStep(ExecutableProtocolTreeNode node)
        {
            if (node.Children.Count > 0)
            {
                if (node.Step is IAreaStep areaStep)
                {
                    // The query is deferred, so it is evaluated again on each Any and ToList call
                    // against the current plate id.
                    var area = areaStep
                        .WellLocations
                        .Where(x => x.Plate.Id == this.LayoutData.CurrentPlateId)
                        .Select(s => new Point2D(s.Coordinate.X, s.Coordinate.Y));
                    // An area with no wells on the current plate is skipped; no package is pushed
                    // and no events fire.
                    if (area.Any())
                    {
                        //All wells of the current plate
                        var package = new ExecPackage
                        {
                            ExecutionNode = node,
                            CompletedIterations = 0,
                            Area = new List<Point2D>(this.LayoutData.CurrentArea),
                            ExecutionQueue = new Queue<ExecutableProtocolTreeNode>(node.Children)
                        };
                        this.ControlStepStack.Push(package);
                        // Set after the push and before the children are queued, so the children
                        // see the narrowed area.
                        this.LayoutData.CurrentArea = area.ToList();
                        package.StepStartTime = UtcNow;
                        this.FireStepStartedEvent(areaStep, package.StepStartTime, false, new TimeSpan());

                        this.GetNextStepFromExecutableNodeQueue(package.ExecutionQueue);
                        // Children that produce nothing close the area at once, which restores the
                        // previous area and fires the end event.
                        if (this.ExecutableSteps.IsEmpty)
                        {
                            this.HandleAreaStep();
                        }
                    }
                }
                else
                {
                    throw new Exception("Not an area Step");
                }
            }
        }

        /// <summary>
        /// Handles the area step.
        /// </summary>
        protected virtual void HandleAreaStep()
        {
            // Only called while an area package is on top of the stack.
            var currentPackage = this.ControlStepStack.Peek();
            if (currentPackage.ExecutionQueue.Count > 0)
            {
                this.GetNextStepFromExecutableNodeQueue(currentPackage.ExecutionQueue);
                return;
            }

            this.ControlStepStack.Pop();
            // Restores the area that was active before this area step began.
            this.LayoutData.CurrentArea = new List<Point2D>(currentPackage.Area);
            this.HandleDuration(currentPackage.ExecutionNode.Step, currentPackage.StepStartTime);
            this.FireStepEndedEvent(currentPackage.ExecutionNode.Step, UtcNow);
        }
        #endregion areaSteps

        #region New methods for instrument protocol

        /// <summary>
        /// Creates the executable kinetic loop.
        /// </summary>
        /// <param name="measurementStep">The measurement step.</param>
        /// <param name="kineticLoopStep">The kinetic loop step.</param>
        /// <param name="dispenseSteps">The dispense steps.</param>
        /// <param name="wellLoopStep">The well loop step.</param>
        /// <exception cref="System.NotImplementedException">Not implemented in base class</exception>
        protected virtual bool CreateExecutableLoopStep(IProtocolStep measurementStep, IProtocolStep kineticLoopStep = null,
            IEnumerable<IProtocolStep> dispenseSteps = null, IProtocolStep wellLoopStep = null)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        /// Creates the back ground shake step.
        /// </summary>
        /// <param name="loopStep">The loop step.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        /// <returns></returns>
        /// <exception cref="System.NotImplementedException">Not implemented in base class</exception>
        protected virtual IExecutableStep CreateBackGroundShakeStep(IProtocolStep loopStep, bool onOff)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        /// Creates the wait step.
        /// </summary>
        /// <param name="loopStep">The loop step.</param>
        /// <param name="start">if set to <c>true</c> [start].</param>
        /// <param name="wait">if set to <c>true</c> [wait].</param>
        /// <param name="timer">The timer.</param>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        /// <exception cref="System.NotImplementedException">Not implemented in base class</exception>
        protected virtual IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, uint timer, TimeSpan time)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        /// Gets the next executable step.
        /// </summary>
        /// <returns></returns>
        protected IExecutableStep GetNextExecutableStep()
        {
            if (this.ExecutableSteps.IsEmpty)
            {
                var createExecutableSteps = false;
                // With no open control step and no pending top-level node, the current plate is
                // finished (or none has started yet), so the next plate is loaded before anything
                // else is queued.
                if (this.ControlStepStack.Count == 0 && this.ExecutableNodeQueue.Count == 0)
                {
                    createExecutableSteps = this.GetPlateChangeExecutableSteps();
                }
                else
                {
                    // Unwinds open control steps first, then falls back to the top-level nodes;
                    // only when both yield nothing is the plate considered done.
                    this.GetNextStepsInCurrentPlate();
                    if (this.ExecutableSteps.IsEmpty)
                    {
                        createExecutableSteps = this.GetPlateChangeExecutableSteps();
                    }
                }
                if (createExecutableSteps)
                {
                    // A plate change restarts the walk from the tree root, so every top-level node
                    // runs again for the new plate.
                    this.ExecutableNodeQueue = new Queue<ExecutableProtocolTreeNode>(this.Tree.Children);
                }
                // Finalization commands are released one per call and only after the plates are
                // exhausted, so each one still goes through GetNextStep and gets listeners
                // attached.
                if (this.ExecutableSteps.IsEmpty && this.ProtocolFinalizationCmds.Count > 0)
                {
                    this.ExecutableSteps.AddLast(this.ProtocolFinalizationCmds.Dequeue());
                }
            }
            // Dequeue is reached even when every source above added nothing, so this returns null
            // once the tree, every plate and the finalization queue are exhausted; GetNextStep
            // treats that null as the end of the session.
            return this.ExecutableSteps.Dequeue();
        }

        /// <summary>
        /// Gets the next step from executable node queue.
        /// </summary>
        /// <param name="queue">The queue.</param>
        protected void GetNextStepFromExecutableNodeQueue(Queue<ExecutableProtocolTreeNode> queue)
        {
            // Stops as soon as a node produces at least one executable step, so the rest of the
            // queue stays pending for later calls; nodes that produce nothing (for example an
            // empty loop) are skipped in the same pass.
            while (queue.Any())
            {
                var node = queue.Dequeue();
                var step = node.Step;
                if (step.Type.IsControlStepType())
                {
                    this.InitControlStep(node);
                }
                else
                {
                    // Non-control steps are tagged with the completed-iteration count of the
                    // innermost kinetic loop, or 0 outside any loop.
                    this.CreateExecutableStep(step, this.GetCurrentIteration());
                }
                if (!this.ExecutableSteps.IsEmpty)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Handles the protocol step in queue.
        /// </summary>
        /// <param name="domainStep">The domain step.</param>
        /// <param name="currentIteration">The current iteration.</param>
        protected abstract bool CreateExecutableStep(IProtocolStep domainStep, uint currentIteration);

        /// <summary>
        /// Gets the plate change steps.
        /// </summary>
        /// <returns></returns>
        protected virtual bool GetPlateChangeExecutableSteps()
        {
            var createExecutableSteps = false;
            // Moving the plate pointer has a side effect on LayoutData, so this must run once per
            // plate change and never speculatively.
            var plateMoveResult = this.LayoutData.MoveNextPlateIdToCurrentPlateId();
            switch (plateMoveResult)
            {
                case LayoutData.PlateMoveResult.FirstPlate:
                    // The first plate only needs loading; there is nothing to unload yet.
                    this.ExecutableSteps.AddLast(this.PlateInSteps);
                    createExecutableSteps = true;
                    break;

                case LayoutData.PlateMoveResult.NextPlate:
                    // Order matters for every later plate: unload the current plate, ask the user
                    // to swap it, then load the next one.
                    this.ExecutableSteps.AddLast(this.PlateOutSteps);
                    // PlateNumber is shown plus one, so a zero-based number 0 is displayed as
                    // plate 1 of the plate count.
                    var messageText = string.Format(Platform_Domain.ChangePlateMessage, this.PlateLayout.GetPlate(this.LayoutData.CurrentPlateId).Name, this.PlateLayout.GetPlate(this.LayoutData.CurrentPlateId).PlateNumber + 1, this.PlateLayout.Plates.Count());
                    var changePlateStep = this.CreateExecutableUserInteractionStep(messageText, false, false, true, new TimeSpan(), true);
                    this.ExecutableSteps.AddLast(changePlateStep);
                    this.ExecutableSteps.AddLast(this.PlateInSteps);
                    createExecutableSteps = true;
                    break;

                // No plate left means no steps are queued and the tree is not restarted, which
                // lets the finalization commands run next.
                case LayoutData.PlateMoveResult.NoPlateToMove:
                    break;
            }
            return createExecutableSteps;
        }

        /// <summary>
        /// Creates the user interaction.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="timeExpired">if set to <c>true</c> [time expired].</param>
        /// <param name="timeExpiredOrUserAction">if set to <c>true</c> [time expired or user action].</param>
        /// <param name="userAction">if set to <c>true</c> [user action].</param>
        /// <param name="wait">The wait.</param>
        /// <param name="addEntryToRunLog">if set to <c>true</c> [add entry to run log].</param>
        /// <returns></returns>
        protected abstract IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction,
            bool userAction, TimeSpan wait, bool addEntryToRunLog = true);

        /// <summary>
        /// Handles the well loop step.
        /// </summary>
        protected abstract void HandleWellLoopStep();

        /// <summary>
        /// Initializes the well loop step
        /// </summary>
        /// <param name="node"></param>
        protected abstract void InitWellLoopStep(ExecutableProtocolTreeNode node);

        #endregion New methods for instrument protocol

        #endregion Protected definitions

        #region Private Methods

        /// <summary>
        /// Gets the next steps in the current plate.
        /// </summary>
        private void GetNextStepsInCurrentPlate()
        {
            // Each pass handles the innermost open control step; a step that finishes pops itself,
            // so the loop walks outward until something becomes executable or the stack is empty.
            while (this.ControlStepStack.Any())
            {
                this.HandleControlStep();
                if (!this.ExecutableSteps.IsEmpty)
                {
                    break;
                }
            }
            if (this.ExecutableSteps.IsEmpty)
            {
                // Only reached with an empty stack or with no step produced, so top-level nodes
                // are resumed after all nested control steps are closed.
                this.GetNextStepFromExecutableNodeQueue(this.ExecutableNodeQueue);
            }
        }

        /// <summary>
        /// Initializes the control step.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <exception cref="Exception">Unknown control step type</exception>
        private void InitControlStep(ExecutableProtocolTreeNode node)
        {
            switch (node.Step.Type)
            {
                case StepType.Loop:
                    this.InitLoopStep(node);
                    break;

                case StepType.Area:
                    this.InitAreaStep(node);
                    break;

                case StepType.WellLoop:
                    this.InitWellLoopStep(node);
                    break;

                default:
                    throw new Exception("Unknown control step type");
            }
        }

        /// <summary>
        /// Handles the control step.
        /// </summary>
        /// <exception cref="Exception">Unknown control step type</exception>
        private void HandleControlStep()
        {
            switch (this.ControlStepStack.Peek().ExecutionNode.Step.Type)
            {
                case StepType.Loop:
                    this.HandleLoopStep();
                    break;

                case StepType.Area:
                    this.HandleAreaStep();
                    break;

                case StepType.WellLoop:
                    this.HandleWellLoopStep();
                    break;

                default:
                    throw new Exception("Unknown control step type");
            }
        }

        /// <summary>
        /// Attaches the listeners.
        /// </summary>
        /// <param name="step">The step.</param>
        private void AttachListeners(IExecutableStep step)
        {
            if (step != null)
            {
                step.ExecutionError += this.Step_ExecutionError;
                step.DurationWait += this.Step_DurationWait;
                step.StepStarted += this.Step_StepStarted;
                step.StepEnded += this.Step_StepEnded;
                step.StepIterationChanged += this.Step_StepIterationChanged;
            }
        }

        /// <summary>
        /// Detaches the listeners.
        /// </summary>
        /// <param name="step">The step.</param>
        private void DetachListeners(IExecutableStep step)
        {
            if (step != null)
            {
                step.ExecutionError -= this.Step_ExecutionError;
                step.DurationWait -= this.Step_DurationWait;
                step.StepStarted -= this.Step_StepStarted;
                step.StepEnded -= this.Step_StepEnded;
                step.StepIterationChanged -= this.Step_StepIterationChanged;
            }
        }

        /// <summary>
        /// Handles the StepEnded event of the Step control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StepEndedEventArgs"/> instance containing the event data.</param>
        private void Step_StepEnded(object sender, StepEndedEventArgs e)
        {
            this.StepEnded?.Invoke(sender, e);
        }

        /// <summary>
        /// Handles the StepStarted event of the Step control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StepStartedEventArgs"/> instance containing the event data.</param>
        private void Step_StepStarted(object sender, StepStartedEventArgs e)
        {
            this.StepStarted?.Invoke(sender, e);
        }

        /// <summary>
        /// Handles the ExecutionError event of the Step control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ExecutionErrorEventArgs"/> instance containing the event data.</param>
        private void Step_ExecutionError(object sender, ExecutionErrorEventArgs e)
        {
            this.ExecutionError?.Invoke(sender, e);
        }

        /// <summary>
        /// Handles the DurationWait event of the Step control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DurationWaitEventArgs"/> instance containing the event data.</param>
        private void Step_DurationWait(object sender, DurationWaitEventArgs e)
        {
            this.DurationWait?.Invoke(sender, e);
        }

        private void Step_StepIterationChanged(object sender, StepIterationChangedEventArgs e)
        {
            this.CurrentLoopIteration?.Invoke(sender, e);
        }

        /// <summary>
        /// Notifies the kinetic loop iteration.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="iteration">The iteration.</param>
        /// <param name="isTimeLimited">if set to <c>true</c> [is time limited].</param>
        /// <param name="timeLeft">The time left.</param>
        /// <param name="numberOfIterations"></param>
        private void NotifyKineticLoopIteration(IProtocolStep step, int iteration, bool isTimeLimited, TimeSpan timeLeft, int numberOfIterations = 0)
        {
            var args = new StepIterationChangedEventArgs
            {
                IsWellLoopIterationChanged = false,
                IsKineticIterationChanged = true,
                DomainStepId = step.Id,
                Iteration = iteration,
                IsKineticLoopTimeLimited = isTimeLimited,
                KineticLoopCount = numberOfIterations,
                KineticLoopStepId = step.Id,
                TimeLeft = timeLeft
            };
            this.FireCurrentLoopIterationEvent(args);
        }
        #endregion Private Methods

        #region nested Classes

        /// <summary>
        /// Execution state of a control step.
        /// </summary>
        protected class ExecPackage
        {
            /// <summary>
            /// Gets or sets the execution node.
            /// </summary>
            /// <value>
            /// The execution node.
            /// </value>
            public ExecutableProtocolTreeNode ExecutionNode { get; set; }

            /// <summary>
            /// Gets or sets the execution queue.
            /// </summary>
            /// <value>
            /// The execution queue.
            /// </value>
            public Queue<ExecutableProtocolTreeNode> ExecutionQueue { get; set; }

            /// <summary>
            /// Gets or sets the step start time.
            /// </summary>
            /// <value>
            /// The step start time.
            /// </value>
            public DateTime StepStartTime { get; set; }

            /// <summary>
            /// Gets or sets the completed iterations.
            /// </summary>
            /// <value>
            /// The completed iterations.
            /// </value>
            public uint CompletedIterations { get; set; }

            /// <summary>
            /// Gets or sets the current iteration start time.
            /// </summary>
            /// <value>
            /// The current iteration start time.
            /// </value>
            public DateTime CurrentIterationStartTime { get; set; }

            /// <summary>
            /// Gets or sets the last measurement duration.
            /// </summary>
            /// <value>
            /// The last measurement duration.
            /// </value>
            public TimeSpan LastMeasurementDuration { get; set; }

            /// <summary>
            /// Gets or sets the timer.
            /// </summary>
            /// <value>
            /// The timer.
            /// </value>
            public uint Timer { get; set; } = 0;

            /// <summary>
            /// Gets or sets the area.
            /// </summary>
            /// <value>
            /// The area.
            /// </value>
            public List<Point2D> Area { get; set; }

            /// <summary>
            /// Gets or sets the wells.
            /// </summary>
            /// <value>
            /// The wells.
            /// </value>
            public Queue<Point2D> Wells { get; set; }

            /// <summary>
            /// Gets the measurement steps.
            /// </summary>
            /// <returns></returns>
            public IEnumerable<IProtocolStep> GetMeasurementSteps()
            {
                return this.ExecutionNode.GetChildNodes(true).Where(c => c.Step.Type.IsMeasurementStepType()).Select(x => x.Step);
            }
        }
        #endregion nested Classes

    }
}
