/*
 * Contracts that connect the execution engine's parts. By their signatures, the instrument driver
 * reports raw reply text through NewResponse, and the result processor takes such strings and
 * raises parsed IResponse objects. The command mapper parses reply text into responses and turns
 * engine requests and executable steps into ordered queues of commands. The command executor runs
 * IAction items, either queued or at once. The protocol runner and each executable step accept
 * those responses in HandleReply. Commands and replies both carry CommandId and CommandType, and
 * responses can carry run log and measurement records.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The execution engine facade the application calls.
    /// </summary>
    public interface IExecutionEngine
    {
    }

    /// <summary>
    /// Something the command executor runs; a blocking action holds the queue until its Blocker is set.
    /// </summary>
    public interface IAction
    {
        bool IsBlocking { get; }

        EventWaitHandle Blocker { get; }

        void Execute();
    }

    /// <summary>
    /// A command sent to the instrument.
    /// </summary>
    public interface IInstrumentCommand : IAction
    {
        event EventHandler TimeOutElapsed;

        event EventHandler Executing;

        event EventHandler CommandSent;

        event EventHandler Executed;

        CommandType CommandType { get; }

        /// <summary>
        /// Matches IResponse.CommandId, the key by which a reply can be paired with its command.
        /// </summary>
        int CommandId { get; }

        void ReplyReceived(IResponse response);

        /// <summary>
        /// Takes the same three values that IResponse exposes as IsError, IsWarning and
        /// CompletionStatusCode.
        /// </summary>
        void HandleEnd(bool isError, bool isWarning, int completionStatusCode);
    }

    /// <summary>
    /// One parsed reply of the instrument.
    /// </summary>
    public interface IResponse
    {
        /// <summary>
        /// Most members are settable, so a response can be amended after it is built, for example
        /// by marking it IsCompleted. The error, warning, status code, command kind and measurement
        /// data are read-only.
        /// </summary>
        bool IsOnlyInfo { get; set; }

        int CommandId { get; set; }

        bool IsCompleted { get; set; }

        bool IsError { get; }

        bool IsWarning { get; }

        int CompletionStatusCode { get; }

        CommandType CommandType { get; }

        IRunLogData RunLogData { get; set; }

        IMeasurementData MeasurementData { get; }

        bool HasData { get; set; }

        bool IsExecuting { get; set; }
    }

    public interface ICommandExecutor
    {
        event EventHandler Waiting;

        void ExcuteImmediately(IAction command);

        void AddTask(IAction command);

        void Clear();

        void Stop();

        bool HasTasks();
    }

    public interface IResultProcessor
    {
        event EventHandler<ResponseEventArgs> NewResponse;

        /// <summary>
        /// The input is raw text, while NewResponse carries parsed IResponse objects.
        /// </summary>
        void AddResponse(string response);

        void Stop();
    }

    /// <summary>
    /// Maps the engine's requests and protocol steps to instrument commands, and parses the
    /// instrument's replies.
    /// </summary>
    public interface ICommandMapper : IDisposable
    {
        Func<bool> GetConnect();

        Action GetDisconnect();

        /// <summary>
        /// Each request returns a Queue, so commands come out first in, first out, in the order the
        /// mapper put them in.
        /// </summary>
        Queue<IInstrumentCommand> Handshake();

        Queue<IInstrumentCommand> GetEak();

        Queue<IInstrumentCommand> Byebye(bool appShutDown);

        Queue<IInstrumentCommand> PostHandshakeCommands();

        Queue<IInstrumentCommand> GetPlateMoveToDefault();

        Queue<IInstrumentCommand> ExecuteInstrumentProcedure(IInstrumentProcedure procedure);

        Queue<IInstrumentCommand> Map(IExecutableStep step);

        void HandleReplyData(IResponse response);

        /// <summary>
        /// Out-parameter form: the bool answers whether more commands exist, and the queue holds
        /// them.
        /// </summary>
        bool HasMoreCommands(out Queue<IInstrumentCommand> commands);

        /// <summary>
        /// Returns a queue because one piece of reply text may yield several responses, kept in
        /// order.
        /// </summary>
        Queue<IResponse> ParseResponses(string response);
    }

    /// <summary>
    /// The instrument's driver.
    /// </summary>
    public interface IInstrument : IDisposable
    {
        event EventHandler<HandshakeDoneEventArgs> HandshakeDone;

        event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

        event EventHandler<StringCommandEventArgs> SentCommand;

        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        event EventHandler<StringCommandEventArgs> NewResponse;

        string SerialNumber { get; }

        /// <summary>
        /// The driver's only settable property, so code outside the driver can switch whether
        /// commands are accepted.
        /// </summary>
        bool TakingCommands { get; set; }

        bool Connected { get; }

        bool HasSpecialShutdown { get; }

        void WriteToLog(string direction, string message, string serialNumber);

        Instrument GetInstrument();

        IEnumerable<IDispenserParameters> GetDispenserParameters();

        void SetGenerateCommunicationsLog(bool onOff);

        void InstrumentAsyncProcedureDone(string procedure, bool hasError, int code, string message, object data);

        bool PostHandshakeModelUpdate(Instrument instrument);

        void Abort();
    }

    public interface IProtocolRunner
    {
        event EventHandler<SessionStartedEventArgs> SessionStarted;

        event EventHandler<SessionExecutedEventArgs> SessionExecuted;

        event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        event EventHandler<StepStartedEventArgs> StepStarted;

        event EventHandler<StepEndedEventArgs> StepEnded;

        event EventHandler<DurationWaitEventArgs> DurationWait;

        event EventHandler<SessionAbortedEventArgs> SessionAborted;

        event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        PlateLayout PlateLayout { get; set; }

        /// <summary>
        /// The optional arguments default to a tray height of 0 and to false for the other two
        /// flags.
        /// </summary>
        bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false);

        IExecutableStep GetNextStep();

        IExecutableStep GetCurrentStep();

        bool IsRunning();

        bool HandleReply(IResponse response);

        /// <summary>
        /// The response defaults to null, so an abort can be requested without a reply in hand.
        /// </summary>
        void Abort(AbortType abortType, IResponse response = null);
    }

    /// <summary>
    /// A step of a run as the instrument executes it.
    /// </summary>
    public interface IExecutableStep
    {
        event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        event EventHandler<DurationWaitEventArgs> DurationWait;

        event EventHandler<StepStartedEventArgs> StepStarted;

        event EventHandler<StepEndedEventArgs> StepEnded;

        event EventHandler<StepIterationChangedEventArgs> StepIterationChanged;

        IProtocolStep DomainStep { get; }

        bool IsUserAction { get; }

        bool IsExecuted { get; }

        IUserActionPackage GetUserAction();

        bool HandleUserAction(IUserActionPackage userActionPackage);

        /// <summary>
        /// Unlike the runner's HandleReply, this one takes a CancellationToken, so the step can
        /// observe an abort while it handles a reply.
        /// </summary>
        bool HandleReply(IResponse response, CancellationToken abortToken);

        bool HasOptionalSteps(out IEnumerable<IExecutableStep> steps);
    }

    public interface IProtocolStep
    {
        Guid Id { get; }

        StepType Type { get; }

        /// <summary>
        /// Null for a top-level step. The example leaves ParentStep unset except on the steps
        /// inside the kinetic loop and the area.
        /// </summary>
        IProtocolStep ParentStep { get; }

        /// <summary>
        /// Orders a step among siblings of the same parent, so numbering restarts at 1 below each
        /// control step.
        /// </summary>
        int OrderNumber { get; }

        TimeSpan? Duration { get; }
    }

    public interface IKineticLoopStep : IProtocolStep
    {
        /// <summary>
        /// Every value is nullable, so a loop can give a count, an interval or a total duration, or
        /// only some of these.
        /// </summary>
        int? LoopCount { get; }

        TimeSpan? IterationInterval { get; }

        TimeSpan? TotalDuration { get; }

        bool? BackGroundShake { get; }
    }

    public interface IAreaStep : IProtocolStep
    {
        IEnumerable<WellLocation> WellLocations { get; }
    }

    /// <summary>
    /// One entry of a run's execution log.
    /// </summary>
    public interface IRunLogData
    {
        Severity Severity { get; }

        MessageType Type { get; set; }

        DateTime Time { get; }

        Guid StepId { get; }

        /// <summary>
        /// StepIndex and Type are settable while StepId is fixed, so a receiver can fill in the
        /// step's position after the entry is built.
        /// </summary>
        int StepIndex { get; set; }

        string Message { get; }

        bool IsControlStep { get; }

        string ToCsv();
    }

    /// <summary>
    /// One measured value of a well.
    /// </summary>
    public interface IMeasurementData
    {
        Guid ResultId { get; }

        Guid PlateId { get; }

        /// <summary>
        /// PlateIndex, StepIndex and ResultIndex are settable while the Guids are read-only, so
        /// positions can be assigned after the record is built.
        /// </summary>
        int PlateIndex { get; set; }

        Guid StepID { get; }

        int StepIndex { get; set; }

        ulong ResultIndex { get; set; }

        int WellX { get; }

        int WellY { get; }

        int EmissionWavelength { get; }

        int ExcitationWavelength { get; }

        double MeasurementValue { get; }

        int WellPointX { get; }

        int WellPointY { get; }

        double RelativeMeasurementTime { get; }

        int Iteration { get; }

        bool Saturation { get; }

        bool NoFilterUsed { get; }

        double DecayTime { get; }

        double Polarisation { get; }

        double GFactor { get; }

        string ToCsv();
    }

    public interface IUserActionPackage
    {
        Guid Id { get; }

        string Message { get; }

        bool AddEntryToRunLog { get; }
    }

    public interface IInstrumentProcedure
    {
        string Procedure { get; }
    }

    public interface IDispenserParameters
    {
    }

    public interface ICommandInformation
    {
    }

    /// <summary>
    /// The domain's types that Session.xml may hold beside the declared ones.
    /// </summary>
    public interface IDomainTypeCatalog
    {
        /// <summary>
        /// The shown implementation returns KineticLoopStep and AreaStep, the ProtocolStep
        /// subclasses that a protocol's step list can hold.
        /// </summary>
        IEnumerable<Type> GetAllTypes();
    }
}
