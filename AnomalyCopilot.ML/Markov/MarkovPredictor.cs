/*
 * Turns a component context into next-component suggestions and feeds observed steps back as
 * training, delegating both to a transition model that reads and writes transition counts through
 * the supplied data store. Prediction passes the type names of all recent components, while
 * learning records one step from the last recent component to the new one, along with both
 * categories.
 */
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Core.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AnomalyCopilot.ML.Markov
{
    public class MarkovPredictor
    {
        private readonly TransitionModel _transitionModel;

        public MarkovPredictor(IDataStore dataStore)
        {
            // A null store makes the model's constructor throw ArgumentNullException, so a
            // predictor is never built without one.
            _transitionModel = new TransitionModel(dataStore);
        }

        /// <summary>
        /// Predicts next component based on current context
        /// </summary>
        public async Task<List<(string Component, double Probability)>> PredictAsync(
            ComponentContext context,
            int topN = 5)
        {
            if (context.RecentComponents.Count == 0)
            {
                return new List<(string, double)>();
            }

            var recentTypes = context.RecentComponents
                .Select(c => c.TypeName)
                .ToList();

            return await _transitionModel.GetTopPredictionsAsync(recentTypes, topN);
        }

        /// <summary>
        /// Learns from a new component transition
        /// </summary>
        public async Task LearnTransitionAsync(ComponentContext context, ComponentInfo newComponent)
        {
            if (context.RecentComponents.Count == 0)
            {
                return;
            }

            // The final entry is taken as the component immediately before the new one, so
            // RecentComponents is read as ordered oldest to newest.
            var lastComponent = context.RecentComponents.Last();
            await _transitionModel.RecordTransitionAsync(
                lastComponent.TypeName,
                newComponent.TypeName,
                lastComponent.Category,
                newComponent.Category);
        }
    }
}
