using System;

namespace AnomalyCopilot.Core.Utilities
{
    /// <summary>
    /// Implements exponential time decay for learned patterns.
    /// Decays old patterns so recent user behavior has more influence.
    ///
    /// Decay formula: count = e^(-λ * days_elapsed)
    /// where λ is derived from the half-life.
    /// </summary>
    public static class TimeDecay
    {
        /// <summary>
        /// Half-life in days. Patterns decay to 50% weight after this many days.
        /// Default: 14 days (2 weeks)
        /// </summary>
        public const double HalfLifeDays = 14.0;

        /// <summary>
        /// Decay constant: λ = ln(2) / halfLife
        /// </summary>
        private const double Lambda = 0.0495105; // ln(2) / 14

        /// <summary>
        /// Calculates the decay factor for a given timestamp.
        /// Returns a value between 0 (fully decayed) and 1 (no decay).
        /// </summary>
        public static double CalculateDecayFactor(DateTime timestamp, DateTime? now = null)
        {
            // Omitting now reads the clock each call; pass one value to keep several factors
            // consistent with each other.
            var currentTime = now ?? DateTime.UtcNow;
            var daysElapsed = (currentTime - timestamp).TotalDays;

            // A negative age would give a factor above 1 and inflate counts, so future timestamps
            // are held at 1.0.
            if (daysElapsed < 0)
                return 1.0; // Future timestamp (clock skew), no decay

            // Exponential decay: e^(-λ * t)
            return Math.Exp(-Lambda * daysElapsed);
        }

        /// <summary>
        /// Applies decay to a count value based on its timestamp.
        /// </summary>
        public static double ApplyDecay(double originalValue, DateTime timestamp, DateTime? now = null)
        {
            // Example: 10 counts last updated 14 days ago give about 10 × 0.5 = 5.
            var decayFactor = CalculateDecayFactor(timestamp, now);
            return originalValue * decayFactor;
        }

        /// <summary>
        /// Returns a count with time decay applied since its last update.
        /// </summary>
        public static double UpdateWithDecay(double currentCount, DateTime lastUpdated, DateTime? now = null)
        {
            // The decay is relative to lastUpdated, so the caller must reset that time after
            // storing the result, or the next call decays the same span again.
            return ApplyDecay(currentCount, lastUpdated, now);
        }

        /// <summary>
        /// Checks if a pattern has decayed below a threshold (effectively obsolete).
        /// </summary>
        /// <param name="timestamp">When the pattern was last seen</param>
        /// <param name="threshold">Minimum acceptable decay factor (default 0.01 = 1%)</param>
        /// <param name="now">Current time (defaults to UtcNow)</param>
        /// <returns>True if pattern has decayed below threshold</returns>
        public static bool HasDecayedBelowThreshold(DateTime timestamp, double threshold = 0.01, DateTime? now = null)
        {
            // With the default 0.01 a pattern crosses the threshold after about 93 days, roughly
            // 6.6 half-lives.
            return CalculateDecayFactor(timestamp, now) < threshold;
        }

        /// <summary>
        /// Gets the age of a pattern in decay half-lives.
        /// </summary>
        public static double GetAgeInHalfLives(DateTime timestamp, DateTime? now = null)
        {
            var currentTime = now ?? DateTime.UtcNow;
            var daysElapsed = (currentTime - timestamp).TotalDays;
            // Unlike the decay factor this is not clamped, so a future timestamp gives a negative
            // age.
            return daysElapsed / HalfLifeDays;
        }
    }
}
