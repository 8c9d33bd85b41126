/*
 * Estimates which component type follows a given one from transition counts kept in the data
 * store, and passes new transitions straight through to that store for recording. PredictNextAsync
 * tries progressively shorter suffixes of the history, and GetNGramProbabilitiesAsync turns the
 * store's counts for the suffix's last element into fractions of their sum. GetTopPredictionsAsync
 * ranks that distribution, while ApplySmoothing is a separate synchronous helper that spreads
 * add-alpha weight over a supplied component list.
 */
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AnomalyCopilot.ML.Markov
{
    public class TransitionModel
    {
        private readonly IDataStore _dataStore;

        public TransitionModel(IDataStore dataStore)
        {
            _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        }

        /// <summary>
        /// Records a transition
        /// </summary>
        public async Task RecordTransitionAsync(string prevComponent, string nextComponent, string? prevCategory = null, string? nextCategory = null)
        {
            await _dataStore.RecordTransitionAsync(prevComponent, nextComponent, prevCategory, nextCategory);
        }

        /// <summary>
        /// Gets probability distribution for next component
        /// </summary>
        public async Task<Dictionary<string, double>> PredictNextAsync(List<string> previousComponents)
        {
            if (previousComponents == null || previousComponents.Count == 0)
            {
                return new Dictionary<string, double>();
            }

            // Try trigram first (most specific context)
            if (previousComponents.Count >= 3)
            {
                // A tier is accepted only when it produced at least one entry; an empty dictionary
                // drops to the next shorter suffix, ending at the single last component.
                var trigram = previousComponents.Skip(previousComponents.Count - 3).Take(3).ToList();
                var trigramProbs = await GetNGramProbabilitiesAsync(trigram);
                if (trigramProbs.Count > 0)
                {
                    return trigramProbs;
                }
            }

            // Try bigram
            if (previousComponents.Count >= 2)
            {
                var bigram = previousComponents.Skip(previousComponents.Count - 2).Take(2).ToList();
                var bigramProbs = await GetNGramProbabilitiesAsync(bigram);
                if (bigramProbs.Count > 0)
                {
                    return bigramProbs;
                }
            }

            // Fall back to unigram (just the last component)
            var unigram = new List<string> { previousComponents.Last() };
            return await GetNGramProbabilitiesAsync(unigram);
        }

        /// <summary>
        /// Gets probabilities for a specific N-gram
        /// </summary>
        private async Task<Dictionary<string, double>> GetNGramProbabilitiesAsync(List<string> nGram)
        {
            // Only this last element is passed to the store, so every suffix from PredictNextAsync
            // that ends with the same component yields the same distribution.
            var prevComponent = nGram.Last(); // For Markov chains, we use the last component
            
            // Get all possible next components from this state
            var nextComponents = await _dataStore.GetNextComponentsAsync(prevComponent);
            
            if (nextComponents.Count == 0)
            {
                return new Dictionary<string, double>();
            }

            // Calculate total transitions
            var total = nextComponents.Values.Sum();
            
            // The zero sum is checked before dividing so the division below never runs with a zero
            // divisor.
            if (total == 0)
            {
                return new Dictionary<string, double>();
            }
            
            // Convert to probabilities
            return nextComponents.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value / total
            );
        }

        /// <summary>
        /// Gets top N most likely next components
        /// </summary>
        public async Task<List<(string Component, double Probability)>> GetTopPredictionsAsync(
            List<string> previousComponents,
            int topN = 5)
        {
            var probabilities = await PredictNextAsync(previousComponents);
            
            // Ranks by probability, highest first; a topN of zero or less returns an empty list,
            // and a topN above the number of successors returns them all.
            return probabilities
                .OrderByDescending(kvp => kvp.Value)
                .Take(topN)
                .Select(kvp => (kvp.Key, kvp.Value))
                .ToList();
        }

        /// <summary>
        /// Gets smoothed probabilities for components we haven't seen
        /// </summary>
        public Dictionary<string, double> ApplySmoothing(
            Dictionary<string, double> probabilities,
            List<string> allPossibleComponents,
            double alpha = 1.0)
        {
            var smoothed = new Dictionary<string, double>();
            var total = probabilities.Values.Sum();
            var vocabSize = allPossibleComponents.Count;
            
            // Only components in the supplied list appear in the result; keys of probabilities
            // missing from it are dropped, though their values still count toward total.
            foreach (var comp in allPossibleComponents)
            {
                var count = probabilities.ContainsKey(comp) ? probabilities[comp] : 0;
                // Adds alpha to each value and alpha times the list size to the denominator; for
                // example {X:0.75, Y:0.25}, list [X,Y,Z,W] and alpha 1 give X (0.75+1)/(1+4)=0.35
                // and unseen Z 1/5=0.2.
                var smoothedProb = (count + alpha) / (total + alpha * vocabSize);
                smoothed[comp] = smoothedProb;
            }
            
            return smoothed;
        }
    }
}
