using System.Collections.Generic;
using System.Linq;

namespace AnomalyCopilot.ML.RL
{
    /// <summary>
    /// Q-table for storing state-action values
    /// State: Context signature
    /// Action: Component type
    /// Value: Expected reward
    /// </summary>
    public class QTable
    {
        /// <summary>
        /// The outer key is the context signature and the inner key is the component type. Pairs
        /// never written read back as 0.0.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> _table;
        private const double DefaultQValue = 0.0;

        public QTable()
        {
            _table = new Dictionary<string, Dictionary<string, double>>();
        }

        public QTable(Dictionary<string, Dictionary<string, double>> existingTable)
        {
            // A table passed in is used directly rather than copied, so later changes are visible
            // to whoever holds that dictionary. Null yields an empty table.
            _table = existingTable ?? new Dictionary<string, Dictionary<string, double>>();
        }

        /// <summary>
        /// Get Q-value for a state-action pair
        /// </summary>
        public double GetQValue(string state, string action)
        {
            if (_table.TryGetValue(state, out var actions))
            {
                if (actions.TryGetValue(action, out var qValue))
                {
                    return qValue;
                }
            }
            return DefaultQValue;
        }

        /// <summary>
        /// Set Q-value for a state-action pair
        /// </summary>
        public void SetQValue(string state, string action, double qValue)
        {
            if (!_table.ContainsKey(state))
            {
                // The inner dictionary is created on the first write for a state, so reads never
                // need it to exist.
                _table[state] = new Dictionary<string, double>();
            }

            _table[state][action] = qValue;
        }

        /// <summary>
        /// Get maximum Q-value for a state (for Q-learning update)
        /// </summary>
        public double GetMaxQValue(string state)
        {
            if (_table.TryGetValue(state, out var actions) && actions.Count > 0)
            {
                // Only stored actions count. A state whose values are all negative returns that
                // negative maximum, not the 0.0 default.
                return actions.Values.Max();
            }
            return DefaultQValue;
        }

        /// <summary>
        /// Get best action for a state (highest Q-value)
        /// </summary>
        public string? GetBestAction(string state)
        {
            if (_table.TryGetValue(state, out var actions) && actions.Count > 0)
            {
                // On ties, whichever equal entry the dictionary enumerates first is returned.
                return actions.OrderByDescending(kvp => kvp.Value).First().Key;
            }
            return null;
        }

        /// <summary>
        /// Get all actions for a state with their Q-values
        /// </summary>
        public List<(string Action, double QValue)> GetRankedActions(string state)
        {
            if (_table.TryGetValue(state, out var actions))
            {
                return actions
                    .OrderByDescending(kvp => kvp.Value)
                    .Select(kvp => (kvp.Key, kvp.Value))
                    .ToList();
            }
            return new List<(string, double)>();
        }

        /// <summary>
        /// Get the entire Q-table
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> GetTable()
        {
            // This returns the live dictionary, not a snapshot; the trainer serializes it as is.
            return _table;
        }

        /// <summary>
        /// Get number of unique states
        /// </summary>
        public int StateCount => _table.Count;

        /// <summary>
        /// Get total number of state-action pairs
        /// </summary>
        public int TotalEntries => _table.Values.Sum(actions => actions.Count);

        /// <summary>
        /// Prune Q-values below threshold
        /// </summary>
        public void Prune(double threshold = -1.0)
        {
            var statesToRemove = new List<string>();

            // Actions are removed from the inner dictionaries while the outer keys are enumerated,
            // and the states themselves are removed only after the loop, which avoids changing the
            // collection being enumerated.
            foreach (var state in _table.Keys)
            {
                var actions = _table[state];
                var actionsToRemove = actions
                    .Where(kvp => kvp.Value < threshold)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var action in actionsToRemove)
                {
                    actions.Remove(action);
                }

                // If all actions removed, mark state for removal
                if (actions.Count == 0)
                {
                    statesToRemove.Add(state);
                }
            }

            // Remove empty states
            foreach (var state in statesToRemove)
            {
                _table.Remove(state);
            }
        }

        /// <summary>
        /// Clear all Q-values
        /// </summary>
        public void Clear()
        {
            _table.Clear();
        }
    }
}
