using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A session: a plate layout measured with a protocol. Session.xml holds its data members;
    /// results and execution logs go to their own files of the archive.
    /// </summary>
    [DataContract]
    public class Session
    {
        private List<AuditTrailSession> _auditTrail;
        private SignatureContainer _signatureContainer;
        private string _loadedPath;

        [DataMember]
        public Guid Id { get; set; } = Guid.NewGuid();

        [DataMember]
        public PlateLayout PlateLayout { get; set; }

        [DataMember]
        public Protocol Protocol { get; set; }

        [DataMember]
        public SessionState State { get; set; }

        [DataMember]
        public DateTime ExecutionStart { get; set; }

        [DataMember]
        public DateTime ExecutionEnd { get; set; }

        [DataMember]
        public string User { get; set; }

        [DataMember]
        public string ExecutedBy { get; set; }

        public List<Result> Results { get; set; }

        public List<ExecutionLog> ExecutionLogs { get; set; }

        public bool IsDirty { get; set; }

        /// <summary>
        /// Set when the run logged a warning or an error.
        /// </summary>
        [DataMember]
        public bool HasExecutionErrorOrWarning { get; private set; }

        /// <summary>
        /// The CRC-32 of the archive the run was saved to.
        /// </summary>
        [DataMember]
        public uint Crc32 { get; private set; }

        /// <summary>
        /// The archive the session was loaded from and is saved to.
        /// </summary>
        public string GetLoadedPath()
        {
            return _loadedPath;
        }

        public void SetLoadedPath(string path)
        {
            _loadedPath = path;
        }

        public void SetExecutionErrorOrWarningFlag(bool hasErrorOrWarning)
        {
            HasExecutionErrorOrWarning = hasErrorOrWarning;
        }

        public void SetCrc32(uint crc32)
        {
            Crc32 = crc32;
        }

        public void AddAuditTrailSession(AuditTrailSession entry)
        {
            if (_auditTrail == null)
            {
                _auditTrail = new List<AuditTrailSession>();
            }
            _auditTrail.Add(entry);
        }

        public bool HasAuditTrails()
        {
            return _auditTrail != null && _auditTrail.Count > 0;
        }

        public List<AuditTrailSession> GetAuditTrail()
        {
            return _auditTrail;
        }

        public bool HasSignatures()
        {
            return _signatureContainer != null;
        }

        public SignatureContainer GetSignatureContainer()
        {
            return _signatureContainer;
        }
    }

    /// <summary>
    /// The electronic signatures of a session in the regulated edition; the execution engine
    /// only saves them.
    /// </summary>
    [DataContract]
    public class SignatureContainer
    {
    }

    [DataContract]
    public class PlateLayout
    {
        [DataMember]
        public List<Plate> Plates { get; set; } = new List<Plate>();

        public Plate GetPlate(Guid id)
        {
            return Plates.Find(p => p.Id == id);
        }
    }

    [DataContract(IsReference = true)]
    public class Plate
    {
        [DataMember]
        public Guid Id { get; set; } = Guid.NewGuid();

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The plate's place in the layout, counted from 0.
        /// </summary>
        [DataMember]
        public int PlateNumber { get; set; }

        [DataMember]
        public List<Well> Wells { get; set; } = new List<Well>();
    }

    [DataContract]
    public class Well
    {
        [DataMember]
        public int WellLocationX { get; set; }

        [DataMember]
        public int WellLocationY { get; set; }
    }

    [DataContract]
    public class Protocol
    {
        [DataMember]
        public IList<ProtocolStep> ProtocolSteps { get; set; } = new List<ProtocolStep>();
    }

    /// <summary>
    /// A protocol step; a step below a control step points at it through ParentStep.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ProtocolStep : IProtocolStep
    {
        [DataMember]
        public Guid Id { get; set; } = Guid.NewGuid();

        [DataMember]
        public StepType Type { get; set; }

        [DataMember]
        public ProtocolStep ParentStep { get; set; }

        IProtocolStep IProtocolStep.ParentStep => ParentStep;

        [DataMember]
        public int OrderNumber { get; set; }

        [DataMember]
        public TimeSpan? Duration { get; set; }
    }

    [DataContract(IsReference = true)]
    public class KineticLoopStep : ProtocolStep, IKineticLoopStep
    {
        public KineticLoopStep()
        {
            Type = StepType.Loop;
        }

        [DataMember]
        public int? LoopCount { get; set; }

        [DataMember]
        public TimeSpan? IterationInterval { get; set; }

        [DataMember]
        public TimeSpan? TotalDuration { get; set; }

        [DataMember]
        public bool? BackGroundShake { get; set; }
    }

    [DataContract(IsReference = true)]
    public class AreaStep : ProtocolStep, IAreaStep
    {
        public AreaStep()
        {
            Type = StepType.Area;
        }

        [DataMember]
        public List<WellLocation> WellLocations { get; set; } = new List<WellLocation>();

        IEnumerable<WellLocation> IAreaStep.WellLocations => WellLocations;
    }

    [DataContract]
    public class WellLocation
    {
        [DataMember]
        public Plate Plate { get; set; }

        [DataMember]
        public Common.Point2D Coordinate { get; set; }
    }

    /// <summary>
    /// The types Session.xml may hold in place of the declared ones.
    /// </summary>
    public class DomainTypeCatalog : IDomainTypeCatalog
    {
        public IEnumerable<Type> GetAllTypes()
        {
            return new[] { typeof(KineticLoopStep), typeof(AreaStep) };
        }
    }

    /// <summary>
    /// The instrument as the domain model knows it.
    /// </summary>
    public class Instrument
    {
        public string SerialNumber { get; set; }

        public string Model { get; set; }
    }

    /// <summary>
    /// One check the instrument runs at start-up, reported with the handshake.
    /// </summary>
    public class StartupCheckItem
    {
    }
}
