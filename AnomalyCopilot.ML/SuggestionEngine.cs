using AnomalyCopilot.Core.Interfaces;
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Core.Utilities;
using AnomalyCopilot.ML.Markov;
using AnomalyCopilot.ML.RL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AnomalyCopilot.ML
{
    /// <summary>
    /// Hybrid suggestion engine that combines Markov prediction and Reinforcement Learning
    /// </summary>
    public class SuggestionEngine : ISuggestionEngine
    {
        private readonly IDataStore _dataStore;
        private readonly MarkovPredictor _markovPredictor;
        private readonly QTable _qTable;
        private readonly RLAgent _rlAgent;
        
        /// <summary>
        /// Below 50 recorded transitions the engine counts as cold-start, which lowers the
        /// confidence threshold from 0.4 to 0.2 and flags every suggestion as a seed suggestion.
        /// </summary>
        private const int ColdStartThreshold = 50; // Total transitions before exiting cold-start
        private const double NormalConfidenceThreshold = 0.4;
        private const double ColdStartConfidenceThreshold = 0.2;
        /// <summary>
        /// The two weights sum to 1.0, so when both inputs lie in [0, 1] the combined score also
        /// stays in [0, 1].
        /// </summary>
        private const double MarkovWeight = 0.6; // Weight for Markov predictions
        private const double RLWeight = 0.4; // Weight for RL predictions

        public SuggestionEngine(
            IDataStore dataStore,
            QTable qTable,
            RLAgent rlAgent)
        {
            _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
            _qTable = qTable ?? throw new ArgumentNullException(nameof(qTable));
            _rlAgent = rlAgent ?? throw new ArgumentNullException(nameof(rlAgent));
            // The Markov predictor reads the same data store, so transition statistics and logged
            // actions stay consistent with each other.
            _markovPredictor = new MarkovPredictor(dataStore);
        }

        public async Task<List<ComponentSuggestion>> PredictNextComponentsAsync(
            ComponentContext context,
            int topN = 1)
        {
            // A null context or one with no recent components yields an empty list, not an
            // exception.
            if (context == null || context.RecentComponents.Count == 0)
            {
                return new List<ComponentSuggestion>();
            }

            var contextSignature = ComponentSignature.GenerateSignature(context);

            // Get Markov predictions
            var markovPredictions = await _markovPredictor.PredictAsync(context, topN * 3);

            // If no Markov predictions, return empty
            if (markovPredictions.Count == 0)
            {
                return new List<ComponentSuggestion>();
            }

            // Get available actions for RL
            var availableActions = markovPredictions.Select(p => p.Component).ToList();
            
            // Get RL Q-values for context
            var rlActionValues = _rlAgent.GetActionValues(contextSignature, availableActions);

            // Combine Markov probabilities with RL Q-values
            var combinedScores = new Dictionary<string, double>();
            
            // Only components the Markov predictor returned are scored, so the RL table can
            // reorder candidates but never add new ones.
            foreach (var (componentType, markovProb) in markovPredictions)
            {
                var rlValue = rlActionValues.ContainsKey(componentType) ? rlActionValues[componentType] : 0.0;
                
                // Normalize RL value to [0, 1] range for combination
                // Typical Q-values range from -1 to 2
                var normalizedRLValue = Math.Max(0, Math.Min(1, (rlValue + 1) / 3));

                // Weighted combination
                var combinedScore = (MarkovWeight * markovProb) + (RLWeight * normalizedRLValue);
                // For Markov probability 0.5 and q = 0.5, the score is 0.6*0.5 + 0.4*0.5 = 0.5.
                combinedScores[componentType] = combinedScore;
            }

            // Sort by combined score and take top N
            var topPredictions = combinedScores
                .OrderByDescending(kvp => kvp.Value)
                .Take(topN)
                .Select(kvp => CreateSuggestion(kvp.Key, kvp.Value, context, contextSignature))
                .ToList();

            return topPredictions;
        }

        public async Task RecordFeedbackAsync(SuggestionFeedback feedback)
        {
            // Store feedback in the data store
            await _dataStore.RecordFeedbackAsync(feedback);
        }

        public async Task RecordUserActionAsync(UserAction action)
        {
            // An added component teaches the Markov chain the step from the component added
            // before it in the same session, as both were logged.
            if (action.ActionType == ActionType.ComponentAdded)
            {
                var previous = (await _dataStore.GetSessionActionsAsync(action.SessionId))
                    .LastOrDefault(a => a.ActionType == ActionType.ComponentAdded);
                var context = new ComponentContext();
                if (previous != null)
                {
                    context.RecentComponents.Add(new ComponentInfo { TypeName = previous.ComponentType, Category = previous.ComponentCategory });
                }
                await _markovPredictor.LearnTransitionAsync(context, new ComponentInfo { TypeName = action.ComponentType, Category = action.ComponentCategory });
            }

            // Log the user action
            await _dataStore.LogUserActionAsync(action);
        }

        public bool IsInColdStartMode()
        {
            // This blocks synchronously on the async count, and it runs once per created
            // suggestion.
            var totalTransitions = _dataStore.GetTotalTransitionCountAsync().Result;
            return totalTransitions < ColdStartThreshold;
        }

        public double GetConfidenceThreshold()
        {
            return IsInColdStartMode() ? ColdStartConfidenceThreshold : NormalConfidenceThreshold;
        }

        public double GetExplorationRate()
        {
            return _rlAgent.GetExplorationRate();
        }

        private ComponentSuggestion CreateSuggestion(
            string componentType,
            double confidence,
            ComponentContext context,
            string contextSignature)
        {
            // Simple position calculation: fixed offset
            var suggestedX = 150f;
            var suggestedY = 0f;

            return new ComponentSuggestion
            {
                ComponentType = componentType,
                DisplayName = GetDisplayName(componentType),
                Category = GetCategory(componentType),
                Confidence = confidence,
                IsSeedSuggestion = IsInColdStartMode(),
                SuggestedPosition = (suggestedX, suggestedY),
                ContextSignature = contextSignature,
                GeneratedAt = DateTime.UtcNow
            };
        }

        private string GetDisplayName(string componentType)
        {
            // Extract a display-friendly name from the last segment of the type name
            var parts = componentType.Split('.');
            // Split always returns at least one element, so this yields the text after the last
            // '.' or the whole string if there is none.
            return parts.Length > 0 ? parts[parts.Length - 1] : componentType;
        }

        private string GetCategory(string componentType)
        {
            return "Component";
        }
    }
}
