/*
 * Pairs a DateTime X with a double Y as one time-series sample.
 */
using System;

namespace Vallalin.Common.ApiModels
{
    public class DataPoint
    {
        public DateTime X { get; set; }

        public double Y { get; set; }
    }
}
