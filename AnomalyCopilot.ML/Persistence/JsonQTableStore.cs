using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AnomalyCopilot.ML.Persistence
{
    /// <summary>
    /// JSON-based storage for Q-table and model state
    /// </summary>
    public class JsonQTableStore
    {
        private readonly string _filePath;

        public JsonQTableStore(string? filePath = null)
        {
            // A null or blank path falls back to the roaming application-data folder. That folder
            // is created here, while a path passed in is used unchanged and its directory is not
            // created.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                var appDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AnomalyCopilot"
                );
                
                var userModelFolder = Path.Combine(appDataFolder, "UserModel");
                Directory.CreateDirectory(userModelFolder);
                
                _filePath = Path.Combine(userModelFolder, "qtable.json");
            }
            else
            {
                _filePath = filePath;
            }
        }

        /// <summary>
        /// Load Q-table from JSON file
        /// </summary>
        public async Task<QTableData> LoadAsync()
        {
            // A missing file, unreadable JSON or a null result each yields defaults. An unreadable
            // file is first kept as a backup, so the next save does not lose what it held.
            if (!File.Exists(_filePath))
            {
                return new QTableData();
            }

            try
            {
                var json = await Task.Run(() => File.ReadAllText(_filePath));
                var data = JsonSerializer.Deserialize<QTableData>(json);
                return data ?? new QTableData();
            }
            catch (Exception ex)
            {
                // Log error, keep the file as a backup and return empty data
                Console.WriteLine("Error loading Q-table: " + ex.Message);
                await BackupAsync();
                return new QTableData();
            }
        }

        /// <summary>
        /// Save Q-table to JSON file
        /// </summary>
        public async Task SaveAsync(QTableData data)
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.Never
                };

                // The timestamp is set on the caller's object before serializing, so the caller
                // sees the change too.
                data.LastUpdated = DateTime.UtcNow;

                var json = JsonSerializer.Serialize(data, options);
                // WriteAllText overwrites the file in place; an interrupted write can leave it
                // truncated.
                await Task.Run(() => File.WriteAllText(_filePath, json));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving Q-table: " + ex.Message);
                // Save errors are rethrown, unlike load errors, so the training cycle aborts and
                // skips its metadata update.
                throw;
            }
        }

        /// <summary>
        /// Create a backup of the Q-table
        /// </summary>
        public async Task BackupAsync()
        {
            if (!File.Exists(_filePath))
            {
                return;
            }

            // The backup name has a resolution of one second, so a second backup within the same
            // second overwrites the first.
            var backupPath = $"{_filePath}.backup.{DateTime.UtcNow:yyyyMMdd_HHmmss}.json";
            File.Copy(_filePath, backupPath, overwrite: true);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Get the file path
        /// </summary>
        public string FilePath => _filePath;
    }

    /// <summary>
    /// Data structure for Q-table JSON storage
    /// </summary>
    public class QTableData
    {
        [JsonPropertyName("update_count")]
        public int UpdateCount { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; } = "1.0";

        [JsonPropertyName("hyperparameters")]
        public Hyperparameters Hyperparameters { get; set; } = new Hyperparameters();

        [JsonPropertyName("q_table")]
        public Dictionary<string, Dictionary<string, double>> QTable { get; set; } 
            = new Dictionary<string, Dictionary<string, double>>();

        /// <summary>
        /// Defaults to construction time; SaveAsync overwrites it on every save.
        /// </summary>
        [JsonPropertyName("last_updated")]
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Hyperparameters for the RL model
    /// </summary>
    public class Hyperparameters
    {
        [JsonPropertyName("alpha")]
        public double Alpha { get; set; } = 0.1;

        [JsonPropertyName("gamma")]
        public double Gamma { get; set; } = 0.9;

        [JsonPropertyName("epsilon")]
        public double Epsilon { get; set; } = 0.2;

        [JsonPropertyName("epsilon_decay")]
        public double EpsilonDecay { get; set; } = 0.9995;

        [JsonPropertyName("epsilon_min")]
        public double EpsilonMin { get; set; } = 0.05;
    }
}
