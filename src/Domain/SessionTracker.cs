using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// An entry of a session's audit trail (AuditTrail.xml in the regulated edition).
    /// </summary>
    [DataContract]
    public class AuditTrailSession
    {
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public string User { get; set; }

        [DataMember]
        public AuditTrailActionType ActionType { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public bool IsSystemEntry { get; set; }
    }

    public static class SessionTracker
    {
        /// <summary>
        /// Makes an audit-trail entry. The comment may name {0} the run, {1} the plates, {2} the
        /// order number of the step last started, {3} the date and {4} the time of the entry.
        /// </summary>
        public static AuditTrailSession CreateCommentEntry(Session session, string user, string comment, bool isSystemEntry,
            AuditTrailActionType actionType = AuditTrailActionType.Comment)
        {
            var now = DateTime.UtcNow;
            var plates = session.PlateLayout == null ? string.Empty : string.Join(", ", session.PlateLayout.Plates.Select(p => p.Name));
            var lastStepId = session.ExecutionLogs?.LastOrDefault(l => l.StepId.HasValue)?.StepId;
            var lastStep = session.Protocol?.ProtocolSteps.FirstOrDefault(s => s.Id == lastStepId);
            var step = lastStep == null ? "-" : lastStep.OrderNumber.ToString(CultureInfo.InvariantCulture);
            return new AuditTrailSession
            {
                SessionId = session.Id,
                Time = now,
                User = user,
                ActionType = actionType,
                IsSystemEntry = isSystemEntry,
                Comment = string.Format(CultureInfo.InvariantCulture, comment, session.Id, plates, step,
                    now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), now.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
            };
        }
    }
}
