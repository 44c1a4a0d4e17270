/*
 * Exposes a contiguous slice of another IFlrCurve as a curve in its own right. The slice starts at
 * BeginPointIndex and holds up to the requested number of points, and BeginX, Count and Points are
 * computed from the wrapped curve on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms
{
    class PartFlrCurve : IFlrCurve
    {
        private readonly IFlrCurve _curve;
        private readonly int _pointCount;

        public int BeginPointIndex { get; set; }

        public PartFlrCurve(IFlrCurve curve, int beginPointIndex, int pointCount)
        {
            // At construction the start index must fall inside the wrapped curve. The point count
            // may exceed what remains.
            if (beginPointIndex < 0 || beginPointIndex >= curve.Count())
                throw new ArgumentOutOfRangeException("beginPointIndex");

            if (pointCount < 0)
                throw new ArgumentOutOfRangeException("pointCount");

            _curve = curve;
            BeginPointIndex = beginPointIndex;
            _pointCount = pointCount;
        }

        public int BeginX { get { return _curve.BeginX + BeginPointIndex; } }

        /// <summary>
        /// Clamped to the points left after the start. For example, a 40-point curve with start 35
        /// and count 10 gives 5 points, and BeginX is the wrapped BeginX plus 35.
        /// </summary>
        public int Count() { return Math.Min(_pointCount, _curve.Count() - BeginPointIndex); }

        public IList<IFlrCurveData> Points() { return _curve.Points().Skip(BeginPointIndex).Take(Count()).ToArray(); }
    }
}
