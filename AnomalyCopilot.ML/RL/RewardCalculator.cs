using AnomalyCopilot.Core.Models;
using System;

namespace AnomalyCopilot.ML.RL
{
    /// <summary>
    /// Calculates rewards based on user feedback
    /// </summary>
    public static class RewardCalculator
    {
        public const double AcceptReward = 1.0;
        public const double RejectReward = -0.5;
        public const double IgnoreReward = 0.0;
        /// <summary>
        /// The 0.2 bonus applies to accepting a non-seed suggestion, giving 1.2 in total.
        /// </summary>
        public const double NonSeedAcceptBonus = 0.2; // Bonus for accepting non-seed suggestions

        /// <summary>
        /// Calculate reward based on feedback type
        /// </summary>
        public static double GetReward(FeedbackType feedbackType, bool isSeedSuggestion = false)
        {
            var baseReward = feedbackType switch
            {
                FeedbackType.Accept => AcceptReward,
                FeedbackType.Reject => RejectReward,
                FeedbackType.Ignore => IgnoreReward,
                _ => 0.0
            };

            // Bonus for accepting non-seed suggestions (original discoveries)
            if (feedbackType == FeedbackType.Accept && !isSeedSuggestion)
            {
                return baseReward + NonSeedAcceptBonus;
            }

            return baseReward;
        }

        /// <summary>
        /// Calculate compound reward considering component persistence
        /// </summary>
        public static double CalculateCompoundReward(
            FeedbackType feedbackType,
            bool isSeedSuggestion = false,
            bool componentPersisted = false,
            bool componentBecameConnected = false)
        {
            var baseReward = GetReward(feedbackType, isSeedSuggestion);

            // Persistence and connection bonuses count only for accepted suggestions; rejected or
            // ignored suggestions keep their base reward.
            if (feedbackType != FeedbackType.Accept)
            {
                return baseReward;
            }

            var compoundReward = baseReward;

            // Additional bonus if the accepted component persists in the definition
            if (componentPersisted)
            {
                compoundReward += 0.1;
            }

            // Additional bonus if the component becomes an integral part of the solution
            // (e.g., has connections, produces useful output)
            if (componentBecameConnected)
            {
                // The maximum compound reward is 1.0 + 0.2 + 0.1 + 0.15 = 1.45.
                compoundReward += 0.15;
            }

            return compoundReward;
        }

        /// <summary>
        /// Normalize reward to [-1, 1] range
        /// </summary>
        public static double NormalizeReward(double reward, double minReward = -1.0, double maxReward = 2.0)
        {
            // This maps [min, max] linearly onto [-1, 1]: with the defaults, -1 maps to -1, 0.5 to
            // 0, and 2 to 1. Values outside the range are clamped first. If min equals max, it
            // divides by zero.
            return (Math.Max(minReward, Math.Min(maxReward, reward)) - minReward) / (maxReward - minReward) * 2.0 - 1.0;
        }
    }
}
