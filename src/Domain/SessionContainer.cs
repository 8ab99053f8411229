using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The header of a session archive (Header.xml): the hashes of its files and the tables that
    /// map plate and step ids to the indexes the data files use.
    /// </summary>
    public class SessionContainer
    {
        private Dictionary<Guid, int> _plateIndexes = new Dictionary<Guid, int>();
        private Dictionary<Guid, int> _stepIndexes = new Dictionary<Guid, int>();

        public string TempFolder { get; set; }

        public string OriginalLoadPath { get; set; }

        public byte[] SessionHash { get; set; }

        public byte[] AuditTrailHash { get; set; }

        public byte[] SignatureHash { get; set; }

        public byte[] MeasurementHash { get; set; }

        public byte[] LogHash { get; set; }

        public List<IntGuidPair> PlateIndexes { get; set; } = new List<IntGuidPair>();

        public List<IntGuidPair> StepIndexes { get; set; } = new List<IntGuidPair>();

        public void GeneratePlateIndexes(IEnumerable<Guid> plateIds)
        {
            _plateIndexes = Index(plateIds);
        }

        public void GenerateStepIndexes(IEnumerable<Guid> stepIds)
        {
            _stepIndexes = Index(stepIds);
        }

        /// <summary>
        /// The plate's index, or -1 for an id the table does not hold.
        /// </summary>
        public int GetPlateIndex(Guid plateId)
        {
            return _plateIndexes.TryGetValue(plateId, out var index) ? index : -1;
        }

        /// <summary>
        /// The step's index, or -1 for an id the table does not hold (such as Guid.Empty).
        /// </summary>
        public int GetStepIndex(Guid stepId)
        {
            return _stepIndexes.TryGetValue(stepId, out var index) ? index : -1;
        }

        /// <summary>
        /// Copies the index tables into the lists XmlSerializer writes.
        /// </summary>
        public void DictionariesToList()
        {
            PlateIndexes = _plateIndexes.Select(p => new IntGuidPair { Index = p.Value, Id = p.Key }).ToList();
            StepIndexes = _stepIndexes.Select(p => new IntGuidPair { Index = p.Value, Id = p.Key }).ToList();
        }

        private static Dictionary<Guid, int> Index(IEnumerable<Guid> ids)
        {
            var indexes = new Dictionary<Guid, int>();
            foreach (var id in ids)
            {
                indexes[id] = indexes.Count;
            }
            return indexes;
        }

        public class IntGuidPair
        {
            [XmlAttribute]
            public int Index { get; set; }

            [XmlAttribute]
            public Guid Id { get; set; }
        }
    }
}
