using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using crm;

namespace Microsoft.Dynamics.ProjectService.Common.Extensions
{
    /// <summary>
    /// Contours: how an amount spreads over time. Every contour field (the task's
    /// msdyn_costestimatecontour, msdyn_salesestimatecontour and msdyn_effortcontour, the
    /// assignment's msdyn_plannedwork) holds the same form, a JSON array of slices in time order:
    /// [{"start":"2017-03-01T00:00:00Z","end":"2017-03-02T00:00:00Z","value":4}], start and end
    /// in UTC (null when not known), value in the field's unit (hours of effort or work, or an
    /// amount of money for cost and sales).
    /// </summary>
    public static class ContourExtensions
    {
        /// <summary>
        /// Copies the cost estimate line onto the task as its cost contour: one slice over the
        /// line's period holding the line's amount.
        /// </summary>
        public static void SetCostEstimateContour(this ProjectTask task, EstimateLine estimateLine)
        {
            task.msdyn_costestimatecontour = Serialize(new[] { AmountSlice(estimateLine) });
        }

        /// <summary>
        /// Copies the sales estimate line onto the task as its sales contour, in the same way as
        /// the cost contour.
        /// </summary>
        public static void SetSalesEstimateContour(this ProjectTask task, EstimateLine estimateLine)
        {
            task.msdyn_salesestimatecontour = Serialize(new[] { AmountSlice(estimateLine) });
        }

        /// <summary>
        /// Writes the per-day effort as the task's effort contour: one slice per day, from its
        /// midnight to the next.
        /// </summary>
        public static void SetEffortContour(this ProjectTask task, IDictionary<DateTime, decimal> perDayEffort)
        {
            task.msdyn_effortcontour = Serialize(perDayEffort.OrderBy(day => day.Key)
                .Select(day => new ContourSlice(day.Key, day.Key.AddDays(1), day.Value)));
        }

        /// <summary>
        /// The line's quantity spread evenly over the UTC days from its start date to its end
        /// date (an end at midnight closes the day before), keyed by each day's midnight; the
        /// last day takes the rounding remainder, so the days sum to the quantity. Null when the
        /// line has no quantity, a zero quantity, a missing date or an end before its start.
        /// </summary>
        public static IDictionary<DateTime, decimal> GetPerDayEffortDistribution(this EstimateLine estimateLine)
        {
            var quantity = estimateLine.msdyn_quantity;
            if (!quantity.HasValue || quantity.Value == 0 || !estimateLine.msdyn_startdate.HasValue || !estimateLine.msdyn_enddate.HasValue)
            {
                return null;
            }

            var start = estimateLine.msdyn_startdate.Value;
            var end = estimateLine.msdyn_enddate.Value;
            if (end < start)
            {
                return null;
            }

            var lastDay = end.Date > start.Date && end.TimeOfDay == TimeSpan.Zero ? end.Date.AddDays(-1) : end.Date;
            var days = (int)(lastDay - start.Date).TotalDays + 1;
            var perDay = quantity.Value / days;

            var distribution = new Dictionary<DateTime, decimal>();
            for (var i = 0; i < days; i++)
            {
                distribution[start.Date.AddDays(i)] = i < days - 1 ? perDay : quantity.Value - perDay * (days - 1);
            }

            return distribution;
        }

        /// <summary>
        /// The contour form described on this class.
        /// </summary>
        internal static string Serialize(IEnumerable<ContourSlice> slices)
        {
            return JsonSerializer.Serialize(slices.Select(slice => new
            {
                start = slice.Start,
                end = slice.End,
                value = slice.Value
            }));
        }

        private static ContourSlice AmountSlice(EstimateLine estimateLine)
        {
            return new ContourSlice(estimateLine.msdyn_startdate, estimateLine.msdyn_enddate,
                estimateLine.msdyn_Amount != null ? estimateLine.msdyn_Amount.Value : decimal.Zero);
        }
    }

    /// <summary>
    /// One slice of a contour.
    /// </summary>
    internal class ContourSlice
    {
        public ContourSlice(DateTime? start, DateTime? end, decimal value)
        {
            Start = start;
            End = end;
            Value = value;
        }

        public DateTime? Start { get; private set; }

        public DateTime? End { get; private set; }

        public decimal Value { get; private set; }
    }
}
