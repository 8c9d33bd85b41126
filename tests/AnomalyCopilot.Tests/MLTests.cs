/*
 * Tests the learning side against real SQLite databases and JSON files in fresh temporary folders.
 * It covers the store's transitions, decay, actions, feedback and metadata, the Markov transition
 * model, the Q-table, the RL agent and its rewards, the JSON Q-table store, the background
 * trainer, and the suggestion engine that combines them. Most tests start from a store holding A→B
 * twice and A→C once, so the expected probabilities are 2/3 and 1/3.
 */
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Core.Utilities;
using AnomalyCopilot.ML;
using AnomalyCopilot.ML.Markov;
using AnomalyCopilot.ML.Persistence;
using AnomalyCopilot.ML.RL;
using AnomalyCopilot.ML.Training;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AnomalyCopilot.Tests
{
    public class MLTests
    {
        /// <summary>
        /// A new GUID folder per test keeps databases and JSON files of different tests apart; the
        /// folders are not deleted afterwards.
        /// </summary>
        internal static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "AnomalyCopilotTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The store is initialized before it is returned, so every test gets a ready database.
        /// </summary>
        private static async Task<SqliteDataStore> NewStore(string folder = null)
        {
            var store = new SqliteDataStore(Path.Combine(folder ?? NewFolder(), "test.db"));
            await store.InitializeAsync();
            return store;
        }

        /// <summary>
        /// Records the same transition the given number of times, with both categories fixed to
        /// "Curve".
        /// </summary>
        private static async Task Record(SqliteDataStore store, string prev, string next, int times)
        {
            for (var i = 0; i < times; i++)
                await store.RecordTransitionAsync(prev, next, "Curve", "Curve");
        }

        [Fact]
        public async Task StoreCountsTransitionsAndDecaysOldOnes()
        {
            var folder = NewFolder();
            var store = await NewStore(folder);
            await Record(store, "A", "B", 2);
            await Record(store, "A", "C", 1);

            Assert.Equal(2.0, await store.GetTransitionCountAsync("A", "B"), 3);
            Assert.Equal(0.0, await store.GetTransitionCountAsync("B", "A"));
            var next = await store.GetNextComponentsAsync("A");
            Assert.Equal(1.0, next["C"], 3);
            // No history starting with X was recorded, so the n-gram lookup for X then A must give
            // the same next components as A alone.
            Assert.Equal(next.Keys, (await store.GetNGramTransitionsAsync(new List<string> { "X", "A" })).Keys);
            // The total is the number of recordings made, 2 + 1 = 3.
            Assert.Equal(3, await store.GetTotalTransitionCountAsync());

            // The test ages the A→B row directly in the database by setting LastSeen, stored as
            // Unix seconds, to 14 days ago.
            using (var connection = new SqliteConnection($"Data Source={Path.Combine(folder, "test.db")}"))
            {
                connection.Open();
                var command = new SqliteCommand("UPDATE Transitions SET LastSeen = @old WHERE NextComponent = 'B'", connection);
                command.Parameters.AddWithValue("@old", DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeSeconds());
                command.ExecuteNonQuery();
            }
            // Reads already apply decay by age: two recordings that are one half-life old count as
            // 2 × 0.5 = 1.
            Assert.Equal(1.0, await store.GetTransitionCountAsync("A", "B"), 3);

            // After the decay pass, the 14-day-old A→B row reads 2^(-1/14) ≈ 0.952, while A→C,
            // recorded moments ago, still reads 1.0.
            await store.ApplyTimeDecayAsync();
            Assert.Equal(Math.Exp(-Math.Log(2) / 14), await store.GetTransitionCountAsync("A", "B"), 3);
            Assert.Equal(1.0, await store.GetTransitionCountAsync("A", "C"), 3);
            Assert.NotNull(await store.GetMetadataAsync("last_decay_run"));

            await Record(store, "A", "B", 1);
            // A new recording adds 1 to the stored count, and the sum is read without age decay: 2
            // × 0.952 + 1 ≈ 2.903.
            Assert.Equal(2 * Math.Exp(-Math.Log(2) / 14) + 1, await store.GetTransitionCountAsync("A", "B"), 3);
        }

        [Fact]
        public async Task StoreKeepsActionsFeedbackAndMetadata()
        {
            var store = await NewStore();
            // Three actions over two sessions, so a session query must filter out s2; only g1 is
            // marked as persisted.
            await store.LogUserActionAsync(new UserAction { SessionId = "s1", ActionType = ActionType.ComponentAdded, ComponentGuid = "g1", ComponentType = "A", ComponentCategory = "Curve", ContextSignature = "sig" });
            await store.LogUserActionAsync(new UserAction { SessionId = "s1", ActionType = ActionType.WireConnected, SourceComponentGuid = "g1", TargetComponentGuid = "g2" });
            await store.LogUserActionAsync(new UserAction { SessionId = "s2", ActionType = ActionType.ComponentDeleted, ComponentGuid = "g3" });
            await store.MarkComponentsAsPersistedAsync(new List<string> { "g1" });

            var actions = await store.GetSessionActionsAsync("s1");
            Assert.Equal(new[] { ActionType.ComponentAdded, ActionType.WireConnected }, actions.Select(a => a.ActionType).ToArray());
            // Persisted is true only because g1 was marked just before the query.
            Assert.Equal(("g1", "A", "Curve", "sig", true), (actions[0].ComponentGuid, actions[0].ComponentType, actions[0].ComponentCategory, actions[0].ContextSignature, actions[0].Persisted));
            // A wire action fills only the source and target GUIDs; its ComponentGuid reads back
            // as null.
            Assert.Equal(("g1", "g2", null), (actions[1].SourceComponentGuid, actions[1].TargetComponentGuid, actions[1].ComponentGuid));

            await store.RecordFeedbackAsync(new SuggestionFeedback { SuggestionId = "1", ContextSignature = "sig", SuggestedComponent = "B", Feedback = FeedbackType.Accept, Reward = 1.0, SessionId = "s1" });
            await store.RecordFeedbackAsync(new SuggestionFeedback { SuggestionId = "2", ContextSignature = "sig", SuggestedComponent = "C", Feedback = FeedbackType.Reject, Reward = -0.5, SessionId = "s1" });
            var feedback = await store.GetUnprocessedFeedbackAsync();
            // Unprocessed feedback comes back in the order it was recorded, with its rewards
            // unchanged.
            Assert.Equal(new[] { ("B", FeedbackType.Accept, 1.0), ("C", FeedbackType.Reject, -0.5) }, feedback.Select(f => (f.SuggestedComponent, f.Feedback, f.Reward)));

            // Marking the first row as processed leaves only the second one, suggestion "2".
            await store.MarkFeedbackProcessedAsync(new List<long> { feedback[0].Id });
            Assert.Equal("2", Assert.Single(await store.GetUnprocessedFeedbackAsync()).SuggestionId);

            // Initialization writes schema_version as "1"; an unknown key reads as null.
            Assert.Equal("1", await store.GetMetadataAsync("schema_version"));
            Assert.Null(await store.GetMetadataAsync("missing"));
            await store.SetMetadataAsync("key", "one");
            // A second write to the same key replaces the value rather than adding a row.
            await store.SetMetadataAsync("key", "two");
            Assert.Equal("two", await store.GetMetadataAsync("key"));
            // The SQLite store does not load Q-tables; they go through JsonQTableStore instead.
            await Assert.ThrowsAsync<NotSupportedException>(() => store.LoadQTableAsync());
        }

        [Fact]
        public async Task TransitionModelFallsBackToTheLastComponentAndSmooths()
        {
            var store = await NewStore();
            await Record(store, "A", "B", 2);
            await Record(store, "A", "C", 1);
            var model = new TransitionModel(store);

            // Nothing was recorded after X, Y, A, so the prediction falls back to A alone: 2/3 for
            // B and 1/3 for C.
            var probabilities = await model.PredictNextAsync(new List<string> { "X", "Y", "A" });
            Assert.Equal(2.0 / 3, probabilities["B"], 3);
            Assert.Equal(1.0 / 3, probabilities["C"], 3);
            // Falling back to B finds no recorded transitions, so the result is empty; a null
            // history is empty too.
            Assert.Empty(await model.PredictNextAsync(new List<string> { "A", "B" }));
            Assert.Empty(await model.PredictNextAsync(null));
            Assert.Equal(new[] { "B" }, (await model.GetTopPredictionsAsync(new List<string> { "A" }, 1)).Select(p => p.Component));

            // The results match adding 1 to each candidate's probability and dividing by 1 + 3
            // candidates: (0.5 + 1) / 4 = 0.375 and (0 + 1) / 4 = 0.25. Z is not a candidate, so
            // it is dropped.
            var smoothed = model.ApplySmoothing(new Dictionary<string, double> { ["A"] = 0.5, ["B"] = 0.5, ["Z"] = 0.0 }, new List<string> { "A", "B", "C" });
            Assert.Equal(new[] { 0.375, 0.375, 0.25 }, new[] { smoothed["A"], smoothed["B"], smoothed["C"] });
            Assert.False(smoothed.ContainsKey("Z"));
        }

        [Fact]
        public void RLAgentUpdatesAndSelectsTheBestAvailableAction()
        {
            var table = new QTable();
            // An epsilon of 0 makes selection greedy, and the seeded Random keeps runs repeatable.
            var agent = new RLAgent(table, new Random(1)) { Epsilon = 0 };

            // Starting from 0 with reward 1, the value becomes 0 + 0.1 × (1 - 0) = 0.1, so the
            // learning rate is 0.1.
            agent.Update("s", "a", 1.0);
            Assert.Equal(0.1, table.GetQValue("s", "a"), 6);
            table.SetQValue("next", "x", 1.0);
            // With reward 0 and a best next value of 1.0, the value becomes 0.1 × (0 + 0.9 × 1.0 -
            // 0) = 0.09, so gamma is 0.9.
            agent.Update("s", "b", 0.0, "next");
            Assert.Equal(0.09, table.GetQValue("s", "b"), 6);

            // a (0.1) beats b (0.09). In the next assert, b (0.09) beats c, which has no entry and
            // so counts as 0.
            Assert.Equal("a", agent.SelectAction("s", new List<string> { "b", "a" }));
            Assert.Equal("b", agent.SelectAction("s", new List<string> { "b", "c" }));
            Assert.Throws<ArgumentException>(() => agent.SelectAction("s", new List<string>()));
            table.SetQValue("penalised", "a", -0.5);
            // An action with no entry (0) beats one with a negative value (-0.5).
            Assert.Equal("c", agent.SelectAction("penalised", new List<string> { "a", "c" }));

            // Decaying from 0 cannot go below EpsilonMin, so the rate settles there.
            agent.DecayEpsilon();
            Assert.Equal(agent.EpsilonMin, agent.GetExplorationRate());
        }

        [Fact]
        public void QTableRanksAndPrunes()
        {
            var table = new QTable();
            table.SetQValue("s", "low", -2.0);
            table.SetQValue("s", "high", 0.5);
            table.SetQValue("s", "mid", -0.5);
            table.SetQValue("bad", "x", -1.5);

            // Actions are ranked from the highest value down; a state with no entries has a
            // maximum of 0.
            Assert.Equal(new[] { "high", "mid", "low" }, table.GetRankedActions("s").Select(a => a.Action));
            Assert.Equal("high", table.GetBestAction("s"));
            Assert.Equal(-1.5, table.GetMaxQValue("bad"));
            Assert.Equal(0.0, table.GetMaxQValue("unknown"));

            // Pruning at -1.0 drops low (-2) and bad's only action (-1.5). A state left with no
            // actions goes away, so one state remains and bad has no best action.
            table.Prune(-1.0);
            Assert.Equal(new[] { "high", "mid" }, table.GetRankedActions("s").Select(a => a.Action));
            Assert.Equal(1, table.StateCount);
            Assert.Null(table.GetBestAction("bad"));
        }

        [Fact]
        public void RewardCalculatorGivesBonusesOnlyToAccepts()
        {
            // An accepted suggestion earns 1.2, but only 1.0 when it was a seed suggestion; reject
            // and ignore get no bonus.
            Assert.Equal(1.2, RewardCalculator.GetReward(FeedbackType.Accept), 6);
            Assert.Equal(1.0, RewardCalculator.GetReward(FeedbackType.Accept, isSeedSuggestion: true));
            Assert.Equal(-0.5, RewardCalculator.GetReward(FeedbackType.Reject));
            Assert.Equal(0.0, RewardCalculator.GetReward(FeedbackType.Ignore));
            // With two of the three flags set, an accept reaches 1.45, while a reject stays at
            // -0.5 whatever the flags.
            Assert.Equal(1.45, RewardCalculator.CalculateCompoundReward(FeedbackType.Accept, false, true, true), 6);
            Assert.Equal(-0.5, RewardCalculator.CalculateCompoundReward(FeedbackType.Reject, false, true, true));
            // The pairs fit a linear map of [-1, 2] onto [-1, 1] with clamping: 0.5 maps to 0, 2
            // maps to 1, and 5 is clamped to 1.
            Assert.Equal(new[] { -1.0, 0.0, 1.0, 1.0 }, new[] { -1.0, 0.5, 2.0, 5.0 }.Select(r => RewardCalculator.NormalizeReward(r)));
        }

        [Fact]
        public async Task JsonQTableStoreSavesLoadsAndBacksUp()
        {
            var folder = NewFolder();
            var store = new JsonQTableStore(Path.Combine(folder, "qtable.json"));
            // A missing file loads as an empty Q-table rather than failing.
            Assert.Empty((await store.LoadAsync()).QTable);

            var data = new QTableData { UpdateCount = 3 };
            data.QTable["sig"] = new Dictionary<string, double> { ["B"] = 0.25 };
            data.Hyperparameters.Epsilon = 0.1;
            await store.SaveAsync(data);
            await store.BackupAsync();

            var loaded = await store.LoadAsync();
            // Gamma was never set, yet it comes back as 0.9, so defaults survive a save and load.
            Assert.Equal((3, 0.25, 0.1, 0.9), (loaded.UpdateCount, loaded.QTable["sig"]["B"], loaded.Hyperparameters.Epsilon, loaded.Hyperparameters.Gamma));
            // The file uses the snake_case key "q_table".
            Assert.Contains("\"q_table\"", File.ReadAllText(store.FilePath));
            Assert.Single(Directory.GetFiles(folder, "qtable.json.backup.*.json"));

            // A file that cannot be parsed loads as defaults (UpdateCount 0, epsilon 0.2), and its
            // content is kept in a backup file.
            File.WriteAllText(store.FilePath, "{ not json");
            var defaults = await store.LoadAsync();
            Assert.Equal((0, 0.2), (defaults.UpdateCount, defaults.Hyperparameters.Epsilon));
            Assert.Contains(Directory.GetFiles(folder, "qtable.json.backup.*.json"), f => File.ReadAllText(f) == "{ not json");
        }

        [Fact]
        public async Task TrainerAppliesFeedbackMarksItAndSavesTheQTable()
        {
            var folder = NewFolder();
            var store = await NewStore(folder);
            var qTableStore = new JsonQTableStore(Path.Combine(folder, "qtable.json"));
            var table = new QTable();
            var agent = new RLAgent(table);
            await store.RecordFeedbackAsync(new SuggestionFeedback { SuggestionId = "1", ContextSignature = "sig", SuggestedComponent = "B", Feedback = FeedbackType.Accept, Reward = 1.0, SessionId = "s" });
            await store.RecordFeedbackAsync(new SuggestionFeedback { SuggestionId = "2", ContextSignature = "sig", SuggestedComponent = "C", Feedback = FeedbackType.Reject, Reward = -0.5, SessionId = "s" });

            // The trainer is disposed right after one training run.
            using (var trainer = new BackgroundTrainer(store, qTableStore, table, agent))
                await trainer.TrainAsync();

            // The Q-values use the stored rewards: 0.1 × 1.0 = 0.1 and 0.1 × -0.5 = -0.05, not the
            // 1.2 that RewardCalculator would give an accept.
            Assert.Equal(0.1, table.GetQValue("sig", "B"), 6);
            Assert.Equal(-0.05, table.GetQValue("sig", "C"), 6);
            Assert.Empty(await store.GetUnprocessedFeedbackAsync());
            Assert.NotNull(await store.GetMetadataAsync("last_training_run"));
            var saved = await qTableStore.LoadAsync();
            // The saved file holds one update for this run and an epsilon decayed once from 0.2 by
            // a factor of 0.9995.
            Assert.Equal((1, 0.1, 0.2 * 0.9995), (saved.UpdateCount, Math.Round(saved.QTable["sig"]["B"], 6), saved.Hyperparameters.Epsilon));
        }

        [Fact]
        public async Task EngineRanksLearnedTransitionsWithQValuesAndLeavesColdStart()
        {
            var store = await NewStore();
            await Record(store, "A", "B", 2);
            await Record(store, "A", "C", 1);
            var table = new QTable();
            var engine = new SuggestionEngine(store, table, new RLAgent(table));
            var context = CoreTests.Context("A");

            // B's Markov probability of 2/3 is weighted at 0.6, plus 0.4/3 from the other term:
            // 0.4 + 0.133 ≈ 0.533.
            var first = Assert.Single(await engine.PredictNextComponentsAsync(context));
            Assert.Equal(("B", true), (first.ComponentType, first.IsSeedSuggestion));
            Assert.Equal(0.6 * 2 / 3 + 0.4 / 3, first.Confidence, 4);
            Assert.Equal(ComponentSignature.GenerateSignature(context), first.ContextSignature);
            // With only three recorded transitions the engine is in cold start, with a threshold
            // of 0.2.
            Assert.Equal(0.2, engine.GetConfidenceThreshold());

            // A Q-value of 2.0 for C, under the same context signature, lifts C above B.
            table.SetQValue(first.ContextSignature, "C", 2.0);
            var ranked = await engine.PredictNextComponentsAsync(context, 2);
            Assert.Equal(new[] { "C", "B" }, ranked.Select(s => s.ComponentType));
            Assert.NotEqual(ranked[0].SuggestionId, ranked[1].SuggestionId);
            // A context ending in B has no learned next components, so nothing is suggested.
            Assert.Empty(await engine.PredictNextComponentsAsync(CoreTests.Context("B")));

            // Fifty transitions in all raise the threshold to 0.4, and suggestions stop being
            // marked as seed.
            await Record(store, "B", "C", 47);
            Assert.Equal(0.4, engine.GetConfidenceThreshold());
            Assert.False((await engine.PredictNextComponentsAsync(context))[0].IsSeedSuggestion);
        }

        [Fact]
        public async Task EngineLearnsEachAdditionFromThePreviousOneInItsSession()
        {
            var store = await NewStore();
            var table = new QTable();
            var engine = new SuggestionEngine(store, table, new RLAgent(table));
            UserAction Added(string session, string type) => new UserAction { SessionId = session, ActionType = ActionType.ComponentAdded, ComponentType = type, ComponentCategory = "Curve" };

            // Within s1, A and then B form A→B; the wire action between them and the s2 addition
            // do not break that chain, and all three s1 actions are still logged.
            await engine.RecordUserActionAsync(Added("s1", "A"));
            await engine.RecordUserActionAsync(Added("s2", "X"));
            await engine.RecordUserActionAsync(new UserAction { SessionId = "s1", ActionType = ActionType.WireConnected });
            await engine.RecordUserActionAsync(Added("s1", "B"));

            Assert.Equal(1, await store.GetTotalTransitionCountAsync());
            Assert.Equal(1.0, await store.GetTransitionCountAsync("A", "B"), 3);
            Assert.Equal(3, (await store.GetSessionActionsAsync("s1")).Count);
        }

        [Fact]
        public void SeedComponentsAreThoseOfTheSeedTransitions()
        {
            // Seed names are matched whole, including names that contain spaces.
            Assert.True(SeedData.IsSeedComponent("Divide Surface"));
            Assert.False(SeedData.IsSeedComponent("Unknown"));
        }
    }
}
