/*
 * Holds feedback tallies and derives rates from them.
 */
using System;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory
{
    public sealed record FeedbackProfile(int TotalCount, int UsefulCount, int NotRelevantCount, int IncorrectCount)
    {
        /// <summary>
        /// Returns 0 when TotalCount is zero or less, which avoids division by zero; 3 useful out
        /// of 4 gives 0.75.
        /// </summary>
        public double UsefulRate => TotalCount <= 0 ? 0 : (double)UsefulCount / TotalCount;
        public double NotRelevantRate => TotalCount <= 0 ? 0 : (double)NotRelevantCount / TotalCount;
    }
}
