/*
 * Enumerations for the platform's edition, abort causes, instrument command kinds, communication
 * outcomes, log severities, message kinds, step kinds and session states. Extension methods sort
 * step kinds into a control group and a measurement group.
 */
using System;

namespace Brimerel.MIP.Platform.Domain
{
    public enum ApplicationVersion
    {
        RE,
        DDE
    }

    public enum AbortType
    {
        Abort,
        Error,
        SkanItAborted,
        UserActionAbort,
        Timeout
    }

    /// <summary>
    /// The instrument's command kinds; replies name the kind of the command they answer.
    /// </summary>
    public enum CommandType
    {
        ConSk,
        VerSk,
        EakSk,
        ExitSk,
        PlateSk,
        MeasSk,
        ActSk,
        ShakeSk,
        TimerSk,
        ProcSk,
        ParamSk
    }

    public enum CommunicationMessageType
    {
        Acknowledge,
        AckOnly,
        Error,
        Timeout
    }

    /// <summary>
    /// RunLogData.ToCsv writes Severity and MessageType as numbers: Information is 0 and Error is
    /// 2. Reordering members therefore changes the written lines.
    /// </summary>
    public enum Severity
    {
        Information,
        Warning,
        Error
    }

    public enum MessageType
    {
        Normal,
        ExecutionStart,
        ExecutionEnd,
        ExecutionError,
        ExecutionErrorEnd,
        StepStart,
        StepEnd,
        UserAction,
        KineticIterationStart,
        WellLoopIterationStart
    }

    public enum StepType
    {
        Loop,
        Area,
        WellLoop,
        Absorbance,
        Fluorescence,
        Luminescence,
        Action
    }

    public static class StepTypeExtensions
    {
        /// <summary>
        /// Control steps hold other steps: loops, areas and well loops.
        /// </summary>
        public static bool IsControlStepType(this StepType type)
        {
            // Action belongs to neither group, so both methods return false for it.
            return type == StepType.Loop || type == StepType.Area || type == StepType.WellLoop;
        }

        public static bool IsMeasurementStepType(this StepType type)
        {
            return type == StepType.Absorbance || type == StepType.Fluorescence || type == StepType.Luminescence;
        }
    }

    /// <summary>
    /// Each state is its own bit, so states can be combined: Finished with Aborted gives 6, and
    /// None is 0, meaning no flag is set.
    /// </summary>
    [Flags]
    public enum SessionState
    {
        None = 0,
        Executing = 1,
        Finished = 2,
        Aborted = 4
    }

    public enum AuditTrailActionType
    {
        Comment,
        ExecuteSession,
        FinishExecuteSession,
        Aborted
    }

    public enum BeamType
    {
        None
    }

    public enum InstrumentCompatibility
    {
        Unknown
    }
}
