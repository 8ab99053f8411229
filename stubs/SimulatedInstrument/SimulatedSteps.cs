// Stand-in for the instrument plug-in's executable steps: each step knows the command text the
// simulated instrument carries it out with and follows that command's replies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.SimulatedInstrument
{
    public abstract class SimulatedStep : IExecutableStep
    {
        private bool _started;

        protected SimulatedStep(CommandType commandType, IProtocolStep domainStep = null)
        {
            CommandType = commandType;
            DomainStep = domainStep;
        }

        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;
        public event EventHandler<DurationWaitEventArgs> DurationWait;
        public event EventHandler<StepStartedEventArgs> StepStarted;
        public event EventHandler<StepEndedEventArgs> StepEnded;
        public event EventHandler<StepIterationChangedEventArgs> StepIterationChanged;

        public CommandType CommandType { get; }

        public IProtocolStep DomainStep { get; }

        public virtual bool IsUserAction => false;

        public bool IsExecuted { get; protected set; }

        /// <summary>
        /// The protocol steps this step reports as started and ended, outermost first.
        /// </summary>
        protected virtual IEnumerable<IProtocolStep> ReportedSteps => DomainStep == null ? new IProtocolStep[0] : new[] { DomainStep };

        /// <summary>
        /// Begins the step again and gives the arguments of the command that carries it out.
        /// </summary>
        public string Start()
        {
            IsExecuted = false;
            _started = false;
            return CommandText();
        }

        public virtual IUserActionPackage GetUserAction()
        {
            return null;
        }

        public virtual bool HandleUserAction(IUserActionPackage userActionPackage)
        {
            return false;
        }

        /// <summary>
        /// An executing reply starts the step, a completed one ends it; a warning is reported and
        /// accepted, an error is reported and refused.
        /// </summary>
        public bool HandleReply(IResponse response, CancellationToken abortToken)
        {
            if (abortToken.IsCancellationRequested)
            {
                return false;
            }
            if (response.IsExecuting && !_started)
            {
                _started = true;
                foreach (var step in ReportedSteps)
                {
                    StepStarted?.Invoke(this, new StepStartedEventArgs
                    {
                        DomainStepId = step.Id, StartTime = DateTime.UtcNow, IsControlStep = step.Type.IsControlStepType()
                    });
                }
            }
            if (!response.IsCompleted)
            {
                return true;
            }
            if (response.IsError || response.IsWarning)
            {
                ExecutionError?.Invoke(this, new ExecutionErrorEventArgs
                {
                    DomainStepId = DomainStep?.Id ?? Guid.Empty, Time = DateTime.UtcNow, Response = response
                });
                if (response.IsError)
                {
                    return false;
                }
            }
            IsExecuted = true;
            foreach (var step in ReportedSteps.Reverse())
            {
                StepEnded?.Invoke(this, new StepEndedEventArgs
                {
                    DomainStepId = step.Id, EndTime = DateTime.UtcNow, IsControlStep = step.Type.IsControlStepType()
                });
            }
            return true;
        }

        public bool HasOptionalSteps(out IEnumerable<IExecutableStep> steps)
        {
            steps = Enumerable.Empty<IExecutableStep>();
            return false;
        }

        protected abstract string CommandText();
    }

    /// <summary>
    /// Moves the plate in, out or to its default position.
    /// </summary>
    public class PlateStep : SimulatedStep
    {
        private readonly string _direction;

        public PlateStep(string direction) : base(CommandType.PlateSk)
        {
            _direction = direction;
        }

        protected override string CommandText() => _direction;
    }

    /// <summary>
    /// A protocol step that is no measurement and no control step.
    /// </summary>
    public class ActionStep : SimulatedStep
    {
        public ActionStep(IProtocolStep domainStep) : base(CommandType.ActSk, domainStep)
        {
        }

        protected override string CommandText() => DomainStep.Id.ToString();
    }

    /// <summary>
    /// Measures wells of one plate for one or more iterations; with a kinetic loop, the
    /// instrument runs the loop's iterations itself.
    /// </summary>
    public class MeasurementStep : SimulatedStep
    {
        private readonly Guid _plateId;
        private readonly List<Point2D> _wells;
        private readonly uint _firstIteration;
        private readonly uint _iterations;
        private readonly TimeSpan _interval;
        private readonly IProtocolStep _kineticLoopStep;

        public MeasurementStep(IProtocolStep domainStep, Guid plateId, IEnumerable<Point2D> wells, uint firstIteration,
            uint iterations = 1, TimeSpan interval = default, IProtocolStep kineticLoopStep = null)
            : base(CommandType.MeasSk, domainStep)
        {
            _plateId = plateId;
            _wells = wells.ToList();
            _firstIteration = firstIteration;
            _iterations = iterations;
            _interval = interval;
            _kineticLoopStep = kineticLoopStep;
        }

        protected override IEnumerable<IProtocolStep> ReportedSteps =>
            _kineticLoopStep == null ? base.ReportedSteps : new[] { _kineticLoopStep, DomainStep };

        protected override string CommandText()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5}", _plateId, DomainStep.Id,
                _firstIteration, _iterations, (int)_interval.TotalMilliseconds, string.Join(";", _wells.Select(w => w.X + "," + w.Y)));
        }
    }

    /// <summary>
    /// Turns the background shake of a kinetic loop on or off.
    /// </summary>
    public class ShakeStep : SimulatedStep
    {
        private readonly bool _on;

        public ShakeStep(bool on) : base(CommandType.ShakeSk)
        {
            _on = on;
        }

        protected override string CommandText() => _on ? "on" : "off";
    }

    /// <summary>
    /// Arms an instrument timer, or waits until it has run out.
    /// </summary>
    public class TimerStep : SimulatedStep
    {
        private readonly bool _start;
        private readonly uint _timer;
        private readonly TimeSpan _time;

        public TimerStep(bool start, uint timer, TimeSpan time) : base(CommandType.TimerSk)
        {
            _start = start;
            _timer = timer;
            _time = time;
        }

        protected override string CommandText()
        {
            return _start
                ? string.Format(CultureInfo.InvariantCulture, "start {0} {1}", _timer, (int)_time.TotalMilliseconds)
                : string.Format(CultureInfo.InvariantCulture, "wait {0}", _timer);
        }
    }

    /// <summary>
    /// Asks the user to act (change the plate) and waits for the answer.
    /// </summary>
    public class UserInteractionStep : SimulatedStep
    {
        private readonly UserActionPackage _package;

        public UserInteractionStep(string message, bool addEntryToRunLog) : base(CommandType.ActSk)
        {
            _package = new UserActionPackage { Message = message, AddEntryToRunLog = addEntryToRunLog };
        }

        public override bool IsUserAction => true;

        public override IUserActionPackage GetUserAction()
        {
            return _package;
        }

        /// <summary>
        /// Accepted when the user accepted this step's own prompt.
        /// </summary>
        public override bool HandleUserAction(IUserActionPackage userActionPackage)
        {
            IsExecuted = userActionPackage is UserActionPackage answer && answer.Id == _package.Id && answer.Accepted;
            return IsExecuted;
        }

        protected override string CommandText()
        {
            throw new InvalidOperationException("A user interaction sends no command.");
        }
    }

    /// <summary>
    /// A prompt to the user and the user's answer.
    /// </summary>
    public class UserActionPackage : IUserActionPackage
    {
        public Guid Id { get; } = Guid.NewGuid();

        public string Message { get; set; }

        public bool AddEntryToRunLog { get; set; }

        public bool Accepted { get; set; }
    }
}
