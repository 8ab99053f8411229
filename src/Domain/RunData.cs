/*
 * Result and ExecutionLog are the session's records of a measured value and a log entry.
 * RunLogData and MeasurementData implement the interfaces that responses carry, and each writes
 * itself as one comma-separated line. The internal Csv helper gives both writers
 * culture-independent numbers and quoted text.
 */
using System;
using System.Globalization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A measured value of one well, kept in the session's results.
    /// </summary>
    public class Result
    {
        public Guid Id { get; set; }

        public ulong ResultIndex { get; set; }

        /// <summary>
        /// A reference to a Well object; the example finds a result's plate by looking for that
        /// reference in each plate's wells.
        /// </summary>
        public Well Well { get; set; }

        public ProtocolStep ProtocolStep { get; set; }

        public int EmissionWavelength { get; set; }

        public int ExcitationWavelength { get; set; }

        public double MeasurementValue { get; set; }

        public int WellPointX { get; set; }

        public int WellPointY { get; set; }

        public double RelativeMeasurementTime { get; set; }

        public int Iteration { get; set; }

        public bool Saturation { get; set; }

        public bool NoFilterUsed { get; set; }

        public bool Disabled { get; set; }

        public double DecayTime { get; set; }

        public double Polarisation { get; set; }

        public double GFactor { get; set; }
    }

    /// <summary>
    /// An entry of the session's execution log.
    /// </summary>
    public class ExecutionLog
    {
        public Guid Id { get; set; }

        public Session Session { get; set; }

        public string User { get; set; }

        public DateTime EntryTime { get; set; }

        /// <summary>
        /// Severity and MessageType are stored as ints, the same numbers RunLogData.ToCsv writes,
        /// e.g. 1 for Warning and 5 for StepStart.
        /// </summary>
        public int Severity { get; set; }

        public int MessageType { get; set; }

        public bool IsControlStep { get; set; }

        /// <summary>
        /// Nullable here, while RunLogData.StepId is a plain Guid.
        /// </summary>
        public Guid? StepId { get; set; }

        public string Message { get; set; }
    }

    public class RunLogData : IRunLogData
    {
        public Severity Severity { get; set; }

        public MessageType Type { get; set; }

        public DateTime Time { get; set; }

        public Guid StepId { get; set; }

        public int StepIndex { get; set; }

        public string Message { get; set; }

        public bool IsControlStep { get; set; }

        /// <summary>
        /// One line of Execution.log: time, severity, type, step index, control step flag, message.
        /// </summary>
        public string ToCsv()
        {
            // Booleans are written as True or False and the time in round-trip "o" form. Only the
            // message is quoted, so commas inside it stay within one field.
            return string.Join(",", Time.ToString("o", CultureInfo.InvariantCulture), (int)Severity, (int)Type,
                StepIndex, IsControlStep, Csv.Quote(Message));
        }
    }

    public class MeasurementData : IMeasurementData
    {
        /// <summary>
        /// Each new instance gets a fresh Guid unless one is assigned.
        /// </summary>
        public Guid ResultId { get; set; } = Guid.NewGuid();

        public Guid PlateId { get; set; }

        public int PlateIndex { get; set; }

        public Guid StepID { get; set; }

        public int StepIndex { get; set; }

        public ulong ResultIndex { get; set; }

        public int WellX { get; set; }

        public int WellY { get; set; }

        public int EmissionWavelength { get; set; }

        public int ExcitationWavelength { get; set; }

        public double MeasurementValue { get; set; }

        public int WellPointX { get; set; }

        public int WellPointY { get; set; }

        public double RelativeMeasurementTime { get; set; }

        public int Iteration { get; set; }

        public bool Saturation { get; set; }

        public bool NoFilterUsed { get; set; }

        public double DecayTime { get; set; }

        public double Polarisation { get; set; }

        public double GFactor { get; set; }

        /// <summary>
        /// One line of Measurements.data, numbers in the invariant culture.
        /// </summary>
        public string ToCsv()
        {
            // Eighteen fields, with ResultIndex first and ResultId last, and excitation written
            // before emission. Only the doubles go through Csv.Number; for example, a saturated
            // value writes True as the eleventh field.
            return string.Join(",", ResultIndex, PlateIndex, StepIndex, WellX, WellY, Iteration,
                Csv.Number(MeasurementValue), ExcitationWavelength, EmissionWavelength, Csv.Number(RelativeMeasurementTime),
                Saturation, NoFilterUsed, Csv.Number(DecayTime), Csv.Number(Polarisation), Csv.Number(GFactor),
                WellPointX, WellPointY, ResultId);
        }
    }

    internal static class Csv
    {
        public static string Number(double value)
        {
            // "R" keeps enough digits to parse back to the same double, and the invariant culture
            // uses a dot, so 0.1 is written as 0.1 under any locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string Quote(string text)
        {
            // Doubles any embedded quotes and wraps the text in quotes, so say "hi" becomes "say
            // ""hi""". A null message becomes an empty quoted field.
            return "\"" + (text ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
