using System;
using System.Collections.Generic;
using System.Linq;

namespace AnomalyCopilot.ML.RL
{
    /// <summary>
    /// Reinforcement Learning agent using Q-Learning
    /// </summary>
    public class RLAgent
    {
        private readonly QTable _qTable;
        private readonly Random _random;

        // Hyperparameters
        public double Alpha { get; set; } = 0.1;          // Learning rate
        public double Gamma { get; set; } = 0.9;          // Discount factor
        public double Epsilon { get; set; } = 0.2;        // Exploration rate
        public double EpsilonDecay { get; set; } = 0.9995; // Decay factor per decay step
        public double EpsilonMin { get; set; } = 0.05;    // Minimum exploration rate

        /// <summary>
        /// The Q-table is shared with the engine and the trainer, so updates made here are visible
        /// to both. Pass a seeded Random to get repeatable selections.
        /// </summary>
        public RLAgent(QTable qTable, Random? random = null)
        {
            _qTable = qTable ?? throw new ArgumentNullException(nameof(qTable));
            _random = random ?? new Random();
        }

        /// <summary>
        /// Select an action using epsilon-greedy strategy
        /// </summary>
        public string SelectAction(string state, List<string> availableActions)
        {
            if (availableActions == null || availableActions.Count == 0)
            {
                throw new ArgumentException("Available actions cannot be empty", nameof(availableActions));
            }

            // Exploration: random action
            if (_random.NextDouble() < Epsilon)
            {
                return availableActions[_random.Next(availableActions.Count)];
            }

            // Exploitation: best action from Q-table
            var rankedActions = _qTable.GetRankedActions(state);
            
            if (rankedActions.Count == 0)
            {
                // No learned Q-values, select random
                return availableActions[_random.Next(availableActions.Count)];
            }

            // Find best action that's in available actions
            var bestAction = rankedActions
                .Where(a => availableActions.Contains(a.Action))
                .FirstOrDefault();

            // An untried action reads as 0.0, so it beats a best stored value below zero.
            if (bestAction.QValue < 0)
                bestAction.Action = availableActions.FirstOrDefault(a => rankedActions.All(r => r.Action != a)) ?? bestAction.Action;

            // If no ranked action is available, FirstOrDefault returns a default tuple whose
            // Action is null, which falls back to a random choice.
            return bestAction.Action ?? availableActions[_random.Next(availableActions.Count)];
        }

        /// <summary>
        /// Update Q-value using Q-learning formula
        /// Q(s,a) = Q(s,a) + α * (reward + γ * max(Q(s',a')) - Q(s,a))
        /// </summary>
        public void Update(string state, string action, double reward, string? nextState = null)
        {
            var currentQ = _qTable.GetQValue(state, action);
            
            // Estimate max Q-value for next state
            var maxNextQ = nextState != null ? _qTable.GetMaxQValue(nextState) : 0.0;

            // Q-learning update
            var tdError = reward + (Gamma * maxNextQ) - currentQ;
            // With alpha 0.1, Q 0.5, reward -0.5 and no next state, the TD error is -1.0 and the
            // new Q is 0.4.
            var newQ = currentQ + (Alpha * tdError);

            _qTable.SetQValue(state, action, newQ);
        }

        /// <summary>
        /// Decay exploration rate (should be called periodically)
        /// </summary>
        public void DecayEpsilon()
        {
            // At 0.9995 per step, going from 0.2 to the 0.05 floor takes about 2772 steps; with
            // hourly training that is roughly 115 days.
            Epsilon = Math.Max(EpsilonMin, Epsilon * EpsilonDecay);
        }

        /// <summary>
        /// Get current exploration rate
        /// </summary>
        public double GetExplorationRate()
        {
            return Epsilon;
        }

        /// <summary>
        /// Reset exploration rate
        /// </summary>
        public void ResetEpsilon(double initialEpsilon = 0.2)
        {
            Epsilon = initialEpsilon;
        }

        /// <summary>
        /// Get values for all actions in a state
        /// </summary>
        public Dictionary<string, double> GetActionValues(string state, List<string> availableActions)
        {
            var values = new Dictionary<string, double>();
            
            foreach (var action in availableActions)
            {
                // Actions with no stored value get 0.0, which normalizes to 1/3 in the engine's
                // score.
                values[action] = _qTable.GetQValue(state, action);
            }

            return values;
        }
    }
}
