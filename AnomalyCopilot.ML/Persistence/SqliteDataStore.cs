/*
 * Stores and reads the usage data for a suggestion model in a single SQLite file:
 * component-to-component transition counts, logged user actions, feedback on suggestions, and
 * key/value metadata. Every public method opens its own connection from the stored connection
 * string and disposes it before returning, so no connection state is shared between calls.
 * InitializeAsync must run first, because it creates the tables and indexes that all the other
 * queries rely on. Transition counts are stored raw and decayed when they are read, and
 * ApplyTimeDecayAsync also shrinks stale rows in place. Q-table calls are rejected.
 */
using AnomalyCopilot.Core.Interfaces;
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Core.Utilities;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AnomalyCopilot.ML.Persistence
{
    /// <summary>
    /// SQLite-based persistence for user model data.
    /// </summary>
    public class SqliteDataStore : IDataStore
    {
        /// <summary>
        /// Built once in the constructor and reused by every method to open a fresh connection.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// The version written to Metadata under "schema_version". EnsureSchemaVersionAsync only
        /// records this number; it does not change any tables.
        /// </summary>
        private const int SchemaVersion = 1;

        /// <summary>
        /// A null, empty or whitespace path falls back to a per-user default location. A path the
        /// caller supplies is used as given, and its directory is not created here.
        /// </summary>
        public SqliteDataStore(string databasePath = null)
        {
            // IsNullOrWhiteSpace means "   " is treated the same as null and gets the default
            // path.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                var appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                var dir = System.IO.Path.Combine(appDataPath, "AnomalyCopilot", "UserModel");
                // The folder must exist before SQLite can create the file in it. CreateDirectory
                // does nothing if the folder is already there.
                System.IO.Directory.CreateDirectory(dir);
                databasePath = System.IO.Path.Combine(dir, "AnomalyCopilot.db");
            }
            // The path is inserted into the connection string as is. SQLite creates the file on
            // first open if it does not exist.
            _connectionString = $"Data Source={databasePath}";
        }

        /// <summary>
        /// Calling this more than once is harmless, because every CREATE uses IF NOT EXISTS and the
        /// version is only rewritten when it differs.
        /// </summary>
        public async Task InitializeAsync()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Tables must come first, because the version check reads and writes the Metadata
            // table.
            await CreateTablesAsync(connection);
            await EnsureSchemaVersionAsync(connection);
        }

        /// <summary>
        /// All statements run in one batch command. Count has INTEGER affinity, so a fractional
        /// value such as 3.5 from decay is kept as REAL, while a whole value such as 3.0 is stored
        /// as the integer 3. Readers use GetDouble, which handles both.
        /// </summary>
        private async Task CreateTablesAsync(SqliteConnection connection)
        {
            var sql = @"
                -- Transitions (Markov)
                CREATE TABLE IF NOT EXISTS Transitions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PrevComponent TEXT NOT NULL,
                    NextComponent TEXT NOT NULL,
                    PrevCategory TEXT,
                    NextCategory TEXT,
                    Count INTEGER DEFAULT 1,
                    LastSeen INTEGER NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_prev ON Transitions(PrevComponent);
                CREATE INDEX IF NOT EXISTS idx_transition ON Transitions(PrevComponent, NextComponent);

                -- User Actions
                CREATE TABLE IF NOT EXISTS UserActions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SessionId TEXT NOT NULL,
                    ActionType TEXT NOT NULL,
                    ComponentGuid TEXT,
                    ComponentType TEXT,
                    ComponentCategory TEXT,
                    SourceComponentGuid TEXT,
                    TargetComponentGuid TEXT,
                    Timestamp INTEGER NOT NULL,
                    Persisted INTEGER DEFAULT 0,
                    BecameConnected INTEGER DEFAULT 0,
                    ContextSignature TEXT
                );
                CREATE INDEX IF NOT EXISTS idx_session ON UserActions(SessionId, Timestamp);

                -- Suggestion Feedback
                CREATE TABLE IF NOT EXISTS SuggestionFeedback (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SuggestionId TEXT NOT NULL,
                    ContextSignature TEXT NOT NULL,
                    SuggestedComponent TEXT NOT NULL,
                    Feedback TEXT NOT NULL,
                    Reward REAL NOT NULL,
                    Timestamp INTEGER NOT NULL,
                    SessionId TEXT NOT NULL,
                    Processed INTEGER DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS idx_context ON SuggestionFeedback(ContextSignature);
                CREATE INDEX IF NOT EXISTS idx_processed ON SuggestionFeedback(Processed);

                -- Metadata
                CREATE TABLE IF NOT EXISTS Metadata (
                    Key TEXT PRIMARY KEY,
                    Value TEXT
                );
            ";

            // SQLite runs the whole multi-statement text, including the index statements, through
            // this single command.
            using var cmd = new SqliteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// If the stored value is missing, not a number, or a different number, it is overwritten
        /// with SchemaVersion. A matching value causes no write.
        /// </summary>
        private async Task EnsureSchemaVersionAsync(SqliteConnection connection)
        {
            var currentVersion = await GetMetadataInternalAsync(connection, "schema_version");
            if (int.TryParse(currentVersion, out var version) && version == SchemaVersion)
                return;

            await SetMetadataInternalAsync(connection, "schema_version", SchemaVersion.ToString());
        }

        // --- IDataStore implementation ---

        public async Task RecordTransitionAsync(string prevComponent, string nextComponent,
            string? prevCategory = null, string? nextCategory = null)
        {
            // Looks up the (prev, next) pair, then either adds one to its count or inserts a new
            // row with count 1. LastSeen is set to the current Unix time in seconds in both cases.
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var checkSql = "SELECT Id, Count FROM Transitions WHERE PrevComponent = @prev AND NextComponent = @next";
            using var checkCmd = new SqliteCommand(checkSql, connection);
            checkCmd.Parameters.AddWithValue("@prev", prevComponent);
            checkCmd.Parameters.AddWithValue("@next", nextComponent);
            // The timestamp is taken once, so the update and insert branches store the same value.
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            using var reader = await checkCmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var id = reader.GetInt64(0);
                // A decayed Count is fractional, so it is read whole as a double.
                var count = reader.GetDouble(1);
                // The reader is closed after its values are copied out, before the next command
                // runs on the same connection.
                reader.Close();

                var updateSql = "UPDATE Transitions SET Count = @count, LastSeen = @now WHERE Id = @id";
                using var updateCmd = new SqliteCommand(updateSql, connection);
                // The category columns are not touched on update, so the categories from the first
                // insert for a pair stay in place.
                updateCmd.Parameters.AddWithValue("@count", count + 1);
                updateCmd.Parameters.AddWithValue("@now", now);
                updateCmd.Parameters.AddWithValue("@id", id);
                await updateCmd.ExecuteNonQueryAsync();
            }
            else
            {
                reader.Close();
                var insertSql = "INSERT INTO Transitions (PrevComponent, NextComponent, PrevCategory, NextCategory, Count, LastSeen) " +
                                "VALUES (@prev, @next, @prevCat, @nextCat, 1, @now)";
                using var insertCmd = new SqliteCommand(insertSql, connection);
                insertCmd.Parameters.AddWithValue("@prev", prevComponent);
                insertCmd.Parameters.AddWithValue("@next", nextComponent);
                // A null category is stored as SQL NULL through DBNull, because AddWithValue
                // cannot take a plain null.
                insertCmd.Parameters.AddWithValue("@prevCat", (object?)prevCategory ?? System.DBNull.Value);
                insertCmd.Parameters.AddWithValue("@nextCat", (object?)nextCategory ?? System.DBNull.Value);
                insertCmd.Parameters.AddWithValue("@now", now);
                await insertCmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns the stored count after decay based on its LastSeen, or 0 when the pair has never
        /// been recorded. The stored value itself is not changed.
        /// </summary>
        public async Task<double> GetTransitionCountAsync(string prevComponent, string nextComponent)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT Count, LastSeen FROM Transitions WHERE PrevComponent = @prev AND NextComponent = @next";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@prev", prevComponent);
            command.Parameters.AddWithValue("@next", nextComponent);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var count = reader.GetDouble(0);
                var lastSeen = System.DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(1)).UtcDateTime;
                return TimeDecay.ApplyDecay(count, lastSeen);
            }
            return 0;
        }

        /// <summary>
        /// Maps each recorded successor of prevComponent to its decayed count. An empty dictionary
        /// means no successors.
        /// </summary>
        public async Task<Dictionary<string, double>> GetNextComponentsAsync(string prevComponent)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT NextComponent, Count, LastSeen FROM Transitions WHERE PrevComponent = @prev";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@prev", prevComponent);

            var results = new Dictionary<string, double>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var next = reader.GetString(0);
                var count = reader.GetDouble(1);
                var lastSeen = System.DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(2)).UtcDateTime;
                var decayed = TimeDecay.ApplyDecay(count, lastSeen);
                // Using the indexer means that if two rows ever shared a successor name, the later
                // row would replace the earlier one instead of throwing.
                results[next] = decayed;
            }
            return results;
        }

        /// <summary>
        /// Only the last element of the list is used to look up successors, so ["A", "B"] gives the
        /// same result as ["B"]. An empty list returns an empty dictionary without touching the
        /// database.
        /// </summary>
        public async Task<Dictionary<string, double>> GetNGramTransitionsAsync(List<string> prevComponents)
        {
            if (prevComponents.Count == 0) return new Dictionary<string, double>();
            return await GetNextComponentsAsync(prevComponents.Last());
        }

        /// <summary>
        /// Inserts one row for the action. Enums are stored as their names, booleans as 0 or 1, and
        /// nullable strings as SQL NULL.
        /// </summary>
        public async Task LogUserActionAsync(UserAction action)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                INSERT INTO UserActions (SessionId, ActionType, ComponentGuid, ComponentType, ComponentCategory,
                                         SourceComponentGuid, TargetComponentGuid, Timestamp, Persisted, BecameConnected, ContextSignature)
                VALUES (@sessionId, @actionType, @compGuid, @compType, @compCat, @srcGuid, @tgtGuid, @timestamp, @persisted, @connected, @ctxSig)
            ";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@sessionId", action.SessionId);
            command.Parameters.AddWithValue("@actionType", action.ActionType.ToString());
            command.Parameters.AddWithValue("@compGuid", (object?)action.ComponentGuid ?? System.DBNull.Value);
            command.Parameters.AddWithValue("@compType", (object?)action.ComponentType ?? System.DBNull.Value);
            command.Parameters.AddWithValue("@compCat", (object?)action.ComponentCategory ?? System.DBNull.Value);
            command.Parameters.AddWithValue("@srcGuid", (object?)action.SourceComponentGuid ?? System.DBNull.Value);
            command.Parameters.AddWithValue("@tgtGuid", (object?)action.TargetComponentGuid ?? System.DBNull.Value);
            // Converting to DateTimeOffset follows the DateTime's Kind, so an Unspecified or Local
            // value is read as local time. Only whole seconds are kept.
            command.Parameters.AddWithValue("@timestamp", new System.DateTimeOffset(action.Timestamp).ToUnixTimeSeconds());
            command.Parameters.AddWithValue("@persisted", action.Persisted ? 1 : 0);
            command.Parameters.AddWithValue("@connected", action.BecameConnected ? 1 : 0);
            command.Parameters.AddWithValue("@ctxSig", (object?)action.ContextSignature ?? System.DBNull.Value);

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the session's actions ordered by Timestamp. Rows that share the same second have
        /// no guaranteed order among themselves.
        /// </summary>
        public async Task<List<UserAction>> GetSessionActionsAsync(string sessionId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // SELECT * returns columns in table order, which is the ordinal layout ReadUserAction
            // expects.
            var sql = "SELECT * FROM UserActions WHERE SessionId = @sessionId ORDER BY Timestamp";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@sessionId", sessionId);

            var actions = new List<UserAction>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                actions.Add(ReadUserAction(reader));
            }
            return actions;
        }

        /// <summary>
        /// Sets Persisted to 1 on every logged action whose ComponentGuid is in the list, including
        /// several rows for one GUID.
        /// </summary>
        public async Task MarkComponentsAsPersistedAsync(List<string> componentGuids)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // One named placeholder is built per element. For two GUIDs the clause reads IN
            // (@guid0,@guid1), and the values are bound below instead of being pasted into the
            // SQL.
            var sql = "UPDATE UserActions SET Persisted = 1 WHERE ComponentGuid IN (" + string.Join(",", componentGuids.Select((_, i) => $"@guid{i}")) + ")";
            using var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < componentGuids.Count; i++)
            {
                command.Parameters.AddWithValue($"@guid{i}", componentGuids[i]);
            }
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Every new feedback row starts with Processed = 0, so it appears in
        /// GetUnprocessedFeedbackAsync until it is marked.
        /// </summary>
        public async Task RecordFeedbackAsync(SuggestionFeedback feedback)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                INSERT INTO SuggestionFeedback (SuggestionId, ContextSignature, SuggestedComponent, Feedback, Reward, Timestamp, SessionId, Processed)
                VALUES (@suggId, @ctxSig, @component, @feedback, @reward, @timestamp, @sessionId, 0)
            ";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@suggId", feedback.SuggestionId);
            command.Parameters.AddWithValue("@ctxSig", feedback.ContextSignature);
            command.Parameters.AddWithValue("@component", feedback.SuggestedComponent);
            command.Parameters.AddWithValue("@feedback", feedback.Feedback.ToString());
            command.Parameters.AddWithValue("@reward", feedback.Reward);
            // Stored in whole seconds, following the same DateTime Kind handling as action
            // timestamps.
            command.Parameters.AddWithValue("@timestamp", new System.DateTimeOffset(feedback.Timestamp).ToUnixTimeSeconds());
            command.Parameters.AddWithValue("@sessionId", feedback.SessionId);

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns feedback not yet marked, oldest first. Callers pass the returned Ids to
        /// MarkFeedbackProcessedAsync once they have used them.
        /// </summary>
        public async Task<List<SuggestionFeedback>> GetUnprocessedFeedbackAsync()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT * FROM SuggestionFeedback WHERE Processed = 0 ORDER BY Timestamp";
            using var command = new SqliteCommand(sql, connection);

            var feedbacks = new List<SuggestionFeedback>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                feedbacks.Add(ReadFeedback(reader));
            }
            return feedbacks;
        }

        public async Task MarkFeedbackProcessedAsync(List<long> feedbackIds)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "UPDATE SuggestionFeedback SET Processed = 1 WHERE Id IN (" + string.Join(",", feedbackIds.Select((_, i) => $"@id{i}")) + ")";
            using var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < feedbackIds.Count; i++)
            {
                command.Parameters.AddWithValue($"@id{i}", feedbackIds[i]);
            }
            await command.ExecuteNonQueryAsync();
        }

        // Q-table persistence is handled by JsonQTableStore, not SQLite
        public Task<Dictionary<string, Dictionary<string, double>>> LoadQTableAsync()
        {
            // Always throws, so any caller that reaches this store for Q-table data fails at once.
            throw new System.NotSupportedException("Q-table persistence is handled by JsonQTableStore");
        }

        public Task SaveQTableAsync(Dictionary<string, Dictionary<string, double>> qTable)
        {
            throw new System.NotSupportedException("Q-table persistence is handled by JsonQTableStore");
        }

        /// <summary>
        /// Returns null when the key has no row.
        /// </summary>
        public async Task<string?> GetMetadataAsync(string key)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            return await GetMetadataInternalAsync(connection, key);
        }

        public async Task SetMetadataAsync(string key, string value)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            await SetMetadataInternalAsync(connection, key, value);
        }

        /// <summary>
        /// Shares the caller's open connection so InitializeAsync can use it during setup.
        /// ExecuteScalar returns null when no row matches, and ?. passes that null through.
        /// </summary>
        private async Task<string?> GetMetadataInternalAsync(SqliteConnection connection, string key)
        {
            var sql = "SELECT Value FROM Metadata WHERE Key = @key";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@key", key);
            var result = await command.ExecuteScalarAsync();
            return result?.ToString();
        }

        private async Task SetMetadataInternalAsync(SqliteConnection connection, string key, string value)
        {
            // Key is the primary key, so INSERT OR REPLACE replaces an existing row for the key
            // instead of failing, which works as an upsert.
            var sql = "INSERT OR REPLACE INTO Metadata (Key, Value) VALUES (@key, @value)";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@key", key);
            command.Parameters.AddWithValue("@value", value);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Multiplies the stored Count of every transition not seen in the last day by a one-day
        /// half-life factor. LastSeen is left unchanged, so each later run shrinks the same rows
        /// again. Reads apply TimeDecay.ApplyDecay on top of the stored value.
        /// </summary>
        public async Task ApplyTimeDecayAsync()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                UPDATE Transitions
                SET Count = Count * @decayFactor
                WHERE LastSeen < @cutoff
            ";

            int decayDays = 1;
            var cutoff = System.DateTimeOffset.UtcNow.AddDays(-decayDays).ToUnixTimeSeconds();
            // 0.693147 is ln 2, so the factor is 2^(-1/HalfLifeDays). For example, a 7-day
            // half-life would give exp(-0.0990), about 0.906 per run.
            var decayFactor = System.Math.Exp(-0.693147 * decayDays / TimeDecay.HalfLifeDays);

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@decayFactor", decayFactor);
            command.Parameters.AddWithValue("@cutoff", cutoff);

            await command.ExecuteNonQueryAsync();
            // Records the run time in round-trip "O" format, inside the same connection as the
            // update.
            await SetMetadataInternalAsync(connection, "last_decay_run", System.DateTime.UtcNow.ToString("O"));
        }

        /// <summary>
        /// Sums the stored counts without read-time decay. SUM over an empty table yields NULL,
        /// which becomes 0 here.
        /// </summary>
        public async Task<int> GetTotalTransitionCountAsync()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT SUM(Count) FROM Transitions";
            using var command = new SqliteCommand(sql, connection);
            var result = await command.ExecuteScalarAsync();
            // Convert.ToInt32 rounds a fractional sum to the nearest integer, with ties going to
            // the even number, so 10.5 becomes 10.
            return result != null && result != System.DBNull.Value ? System.Convert.ToInt32(result) : 0;
        }

        /// <summary>
        /// Does nothing, because no connection outlives a single method call.
        /// </summary>
        public Task CloseAsync() => Task.CompletedTask;

        /// <summary>
        /// Reads by column position in table order: Id, SessionId, ActionType, component fields,
        /// Timestamp, flags, ContextSignature. Enum.Parse throws if the stored ActionType name
        /// matches no enum member. Timestamps come back as UTC.
        /// </summary>
        private UserAction ReadUserAction(SqliteDataReader reader)
        {
            return new UserAction
            {
                Id = reader.GetInt64(0),
                SessionId = reader.GetString(1),
                ActionType = (ActionType)System.Enum.Parse(typeof(ActionType), reader.GetString(2)),
                ComponentGuid = reader.IsDBNull(3) ? null : reader.GetString(3),
                ComponentType = reader.IsDBNull(4) ? null : reader.GetString(4),
                ComponentCategory = reader.IsDBNull(5) ? null : reader.GetString(5),
                SourceComponentGuid = reader.IsDBNull(6) ? null : reader.GetString(6),
                TargetComponentGuid = reader.IsDBNull(7) ? null : reader.GetString(7),
                Timestamp = System.DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(8)).UtcDateTime,
                Persisted = reader.GetInt32(9) == 1,
                BecameConnected = reader.GetInt32(10) == 1,
                ContextSignature = reader.IsDBNull(11) ? null : reader.GetString(11)
            };
        }

        /// <summary>
        /// Reads by column position in SuggestionFeedback table order. Only a stored 1 counts as
        /// processed, and an unknown Feedback name makes Enum.Parse throw.
        /// </summary>
        private SuggestionFeedback ReadFeedback(SqliteDataReader reader)
        {
            return new SuggestionFeedback
            {
                Id = reader.GetInt64(0),
                SuggestionId = reader.GetString(1),
                ContextSignature = reader.GetString(2),
                SuggestedComponent = reader.GetString(3),
                Feedback = (FeedbackType)System.Enum.Parse(typeof(FeedbackType), reader.GetString(4)),
                Reward = reader.GetDouble(5),
                Timestamp = System.DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(6)).UtcDateTime,
                SessionId = reader.GetString(7),
                Processed = reader.GetInt32(8) == 1
            };
        }
    }
}
