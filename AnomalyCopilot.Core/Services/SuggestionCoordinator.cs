using AnomalyCopilot.Core.Interfaces;
using AnomalyCopilot.Core.Models;
using System;
using System.Threading.Tasks;

namespace AnomalyCopilot.Core.Services
{
    /// <summary>
    /// Orchestrates the suggestion lifecycle: context analysis → prediction → ghost display → feedback.
    /// Coordinates between ContextAnalyzer, SuggestionEngine, and IGrasshopperHost.
    /// </summary>
    public class SuggestionCoordinator
    {
        private readonly IGrasshopperHost _host;
        private readonly IContextAnalyzer _contextAnalyzer;
        private readonly ISuggestionEngine _suggestionEngine;

        private ComponentSuggestion _currentSuggestion;
        private ComponentContext _lastContext;
        private DateTime _lastSuggestionTime = DateTime.MinValue;
        /// <summary>
        /// Additions arriving within one second of the last shown ghost are skipped entirely,
        /// including the context update and the log entry.
        /// </summary>
        private readonly TimeSpan _suggestionCooldown = TimeSpan.FromMilliseconds(1000);
        private readonly TimeSpan _debounceThreshold = TimeSpan.FromSeconds(15);

        public SuggestionCoordinator(
            IGrasshopperHost host,
            IContextAnalyzer contextAnalyzer,
            ISuggestionEngine suggestionEngine)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _contextAnalyzer = contextAnalyzer ?? throw new ArgumentNullException(nameof(contextAnalyzer));
            _suggestionEngine = suggestionEngine ?? throw new ArgumentNullException(nameof(suggestionEngine));

            // Wire event handlers
            _host.ComponentAdded += OnComponentAdded;
            _host.WireConnected += OnWireConnected;
            _host.ComponentRemoved += OnComponentRemoved;
        }

        /// <summary>
        /// Called when a component is added to the canvas (trigger point for suggestion generation).
        /// </summary>
        private async void OnComponentAdded(object sender, ComponentAddedEventArgs e)
        {
            // The handler is async void, so any exception escaping it could not be awaited by the
            // host; everything is caught and written to the console here.
            try
            {
                // Check if cooldown has passed since last suggestion
                if (DateTime.UtcNow - _lastSuggestionTime < _suggestionCooldown)
                    return;

                // Update context with new component
                var context = _lastContext == null
                    ? e.Context
                    : _contextAnalyzer.UpdateContextWithNewComponent(_lastContext, e.Component);

                // The first addition adopts the host's context wholesale; later additions extend
                // this stored window instead of re-reading the host.
                _lastContext = context;

                // Log the user action
                await LogComponentAddedAsync(e.Component, context);

                // Generate and display suggestion
                await RequestSuggestionAsync(context);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnComponentAdded: {ex.Message}");
            }
        }

        /// <summary>
        /// Called when a wire connection is made (context for future suggestions).
        /// </summary>
        private async void OnWireConnected(object sender, WireConnectedEventArgs e)
        {
            try
            {
                // Log the connection action
                await LogWireConnectedAsync(e);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnWireConnected: {ex.Message}");
            }
        }

        /// <summary>
        /// Called when a component is deleted (learning signal).
        /// </summary>
        private async void OnComponentRemoved(object sender, ComponentRemovedEventArgs e)
        {
            try
            {
                // Log deletion as a learning signal (user may have rejected suggestion)
                await LogComponentRemovedAsync(e);

                // Cancel any current suggestion
                if (_currentSuggestion != null)
                {
                    // Any removal hides the current ghost, whether or not the removed component
                    // relates to it.
                    _host.HideGhost();
                    _currentSuggestion = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnComponentRemoved: {ex.Message}");
            }
        }

        /// <summary>
        /// Requests a suggestion for the current context and displays it.
        /// </summary>
        public async Task RequestSuggestionAsync(ComponentContext context)
        {
            // Clear any previous ghost
            if (_currentSuggestion != null)
            {
                // The previous ghost is cleared before predicting, so a low-confidence or empty
                // result leaves nothing showing.
                _host.HideGhost();
                _currentSuggestion = null;
            }

            // Get suggestion from engine
            var suggestions = await _suggestionEngine.PredictNextComponentsAsync(context, topN: 1);

            if (suggestions.Count == 0)
                return; // No suggestion available

            var suggestion = suggestions[0];

            // Check if confidence meets threshold
            var threshold = _suggestionEngine.GetConfidenceThreshold();
            // A suggestion exactly at the threshold is still shown.
            if (suggestion.Confidence < threshold)
                return; // Confidence too low, don't show

            // Display suggestion
            _host.ShowGhost(suggestion);
            _currentSuggestion = suggestion;
            // The cooldown clock restarts only when a ghost is actually shown, so additions that
            // produce no ghost do not suppress the next one.
            _lastSuggestionTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Accepts the current suggestion (Tab key pressed).
        /// </summary>
        public async Task AcceptSuggestionAsync()
        {
            // Without a shown ghost there is nothing to accept, and no feedback is recorded.
            if (_currentSuggestion == null)
                return;

            // The component placed below is itself an addition, which may replace the current
            // suggestion, so the accepted one is kept for its feedback.
            var suggestion = _currentSuggestion;

            // Materialize the ghost into the canvas
            _host.MaterializeSuggestion(suggestion);

            // Record as positive feedback
            var feedback = new SuggestionFeedback
            {
                SuggestionId = suggestion.SuggestionId,
                ContextSignature = suggestion.ContextSignature,
                SuggestedComponent = suggestion.ComponentType,
                Feedback = FeedbackType.Accept,
                Reward = 1.0,
                SessionId = _host.SessionId
            };

            // Feedback is awaited before hiding, so if recording throws, the ghost stays shown and
            // the suggestion stays current.
            await _suggestionEngine.RecordFeedbackAsync(feedback);

            _host.HideGhost();
            _currentSuggestion = null;
        }

        /// <summary>
        /// Rejects the current suggestion (Delete/Esc pressed).
        /// </summary>
        public async Task RejectSuggestionAsync()
        {
            if (_currentSuggestion == null)
                return;

            // Record as negative feedback
            var feedback = new SuggestionFeedback
            {
                SuggestionId = _currentSuggestion.SuggestionId,
                ContextSignature = _currentSuggestion.ContextSignature,
                SuggestedComponent = _currentSuggestion.ComponentType,
                Feedback = FeedbackType.Reject,
                Reward = -0.5,
                SessionId = _host.SessionId
            };

            // A rejection carries half the weight of an acceptance, with the opposite sign.
            await _suggestionEngine.RecordFeedbackAsync(feedback);

            _host.HideGhost();
            _currentSuggestion = null;
        }

        /// <summary>
        /// Manually requests a suggestion (Ctrl+Space pressed).
        /// </summary>
        public async Task ManualRequestSuggestionAsync()
        {
            // A manual request rebuilds context from the host and bypasses the cooldown check.
            var context = _contextAnalyzer.AnalyzeContext(_host);
            await RequestSuggestionAsync(context);
        }

        // Private helper methods for logging
        private async Task LogComponentAddedAsync(ComponentInfo component, ComponentContext context)
        {
            // This log stores the context's own GetSignature value, which differs from
            // ComponentSignature's hashed signature for the same context.
            var action = new UserAction
            {
                SessionId = _host.SessionId,
                ActionType = ActionType.ComponentAdded,
                ComponentGuid = component.Guid,
                ComponentType = component.TypeName,
                ComponentCategory = component.Category,
                Timestamp = DateTime.UtcNow,
                ContextSignature = context.GetSignature()
            };

            await _suggestionEngine.RecordUserActionAsync(action);
        }

        private async Task LogWireConnectedAsync(WireConnectedEventArgs e)
        {
            var action = new UserAction
            {
                SessionId = _host.SessionId,
                ActionType = ActionType.WireConnected,
                SourceComponentGuid = e.SourceComponentGuid,
                TargetComponentGuid = e.TargetComponentGuid,
                Timestamp = DateTime.UtcNow
            };

            await _suggestionEngine.RecordUserActionAsync(action);
        }

        private async Task LogComponentRemovedAsync(ComponentRemovedEventArgs e)
        {
            var action = new UserAction
            {
                SessionId = _host.SessionId,
                ActionType = ActionType.ComponentDeleted,
                ComponentGuid = e.ComponentGuid,
                ComponentType = e.ComponentType,
                Timestamp = DateTime.UtcNow
            };

            await _suggestionEngine.RecordUserActionAsync(action);
        }

        /// <summary>
        /// Cleanup: unwire event handlers.
        /// </summary>
        public void Dispose()
        {
            _host.ComponentAdded -= OnComponentAdded;
            _host.WireConnected -= OnWireConnected;
            _host.ComponentRemoved -= OnComponentRemoved;
        }
    }
}
