/*
 * Event data for the notifications declared by the driver, result processor, protocol runner and
 * step interfaces. Each type is a bag of settable properties, filled by whoever raises the event.
 * Properties left unset keep their defaults: null references, Guid.Empty, zero times and false
 * flags.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    public class StringCommandEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class CommunicationMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Type says which CommunicationMessageType the event reports, such as Error or Timeout.
        /// </summary>
        public CommunicationMessageType Type { get; set; }

        public IResponse Response { get; set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        public IResponse Response { get; set; }
    }

    public class SessionStartedEventArgs : EventArgs
    {
        public DateTime StartTime { get; set; }
    }

    public class SessionExecutedEventArgs : EventArgs
    {
        public bool Success { get; set; }

        public DateTime EndTime { get; set; }
    }

    public class SessionAbortedEventArgs : EventArgs
    {
        public DateTime Time { get; set; }

        public IResponse Reponse { get; set; }
    }

    public class ExecutionErrorEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }

        public DateTime Time { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Errors and warnings share this type, so a subscriber must check IsOnlyWarning before
        /// treating the event as a failure.
        /// </summary>
        public bool IsOnlyWarning { get; set; }

        public IResponse Response { get; set; }
    }

    public class UserActionEventArgs : EventArgs
    {
        /// <summary>
        /// The package is declared as the interface. A handler that needs to set Accepted, as the
        /// example program does, casts it to the concrete UserActionPackage.
        /// </summary>
        public IUserActionPackage UserActionPackage { get; set; }
    }

    public class RunLogEventArgs : EventArgs
    {
        public IRunLogData RunLogData { get; set; }
    }

    public class DurationWaitEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }

        public TimeSpan Wait { get; set; }
    }

    public class StepStartedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }

        public DateTime StartTime { get; set; }

        public bool IsControlStep { get; set; }

        /// <summary>
        /// TimeLeft is TimeSpan.Zero when the raiser leaves it unset, which reads the same as no
        /// time left.
        /// </summary>
        public bool IsTimeLimited { get; set; }

        public TimeSpan TimeLeft { get; set; }
    }

    public class StepEndedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }

        public DateTime EndTime { get; set; }

        public bool IsControlStep { get; set; }
    }

    public class HandshakeDoneEventArgs : EventArgs
    {
        public bool Success { get; set; }

        public bool HasError { get; set; }

        public bool TimeOut { get; set; }

        public bool StartupChecksOk { get; set; }

        public InstrumentCompatibility Compatibility { get; set; }

        /// <summary>
        /// CheckItems has no initializer, so it is null unless the raiser assigns a list.
        /// </summary>
        public IList<StartupCheckItem> CheckItems { get; set; }
    }

    public class InstrumentProcedureEventArgs : EventArgs
    {
        public string Procedure { get; set; }

        public bool HasError { get; set; }

        public int Code { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// Carries two groups of fields, one for a kinetic loop and one for a well loop, each with its
    /// own changed flag.
    /// </summary>
    public class StepIterationChangedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }

        public bool IsKineticIterationChanged { get; set; }

        public Guid KineticLoopStepId { get; set; }

        public int Iteration { get; set; }

        public int KineticLoopCount { get; set; }

        public bool IsKineticLoopTimeLimited { get; set; }

        public TimeSpan TimeLeft { get; set; }

        public bool IsWellLoopIterationChanged { get; set; }

        public Guid WellLoopStepId { get; set; }

        public int WellLoopIteration { get; set; }

        public int WellLoopCount { get; set; }
    }

    public class InstrumentDomainModelUpdatedEventArgs : EventArgs
    {
        public Instrument Instrument { get; set; }
    }
}
