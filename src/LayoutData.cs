using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    /// Walks the plates of a plate layout in order of their plate number and holds the area of
    /// the current plate that the steps measure.
    /// </summary>
    public class LayoutData
    {
        private readonly List<Plate> _plates;
        private int _currentPlateIndex = -1;

        public LayoutData(PlateLayout plateLayout)
        {
            _plates = plateLayout.Plates.OrderBy(p => p.PlateNumber).ToList();
            CurrentArea = new List<Point2D>();
        }

        public enum PlateMoveResult
        {
            FirstPlate,
            NextPlate,
            NoPlateToMove
        }

        public Guid CurrentPlateId { get; private set; }

        /// <summary>
        /// The wells the steps measure: all wells of the current plate after each move; area
        /// steps narrow it and restore it.
        /// </summary>
        public List<Point2D> CurrentArea { get; set; }

        /// <summary>
        /// Makes the next plate the current one.
        /// </summary>
        public PlateMoveResult MoveNextPlateIdToCurrentPlateId()
        {
            if (_currentPlateIndex + 1 >= _plates.Count)
            {
                return PlateMoveResult.NoPlateToMove;
            }
            _currentPlateIndex++;
            var plate = _plates[_currentPlateIndex];
            CurrentPlateId = plate.Id;
            CurrentArea = plate.Wells.Select(w => new Point2D(w.WellLocationX, w.WellLocationY)).ToList();
            return _currentPlateIndex == 0 ? PlateMoveResult.FirstPlate : PlateMoveResult.NextPlate;
        }
    }
}
