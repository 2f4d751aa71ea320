using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;

namespace WelneLia.Enterprise.Server.Data;

/// <summary>Which database the fleet server keeps its data in.</summary>
public sealed class DatabaseProviderConfig
{
    /// <summary>"Sqlite" (default), "SqlServer" or "Oracle".</summary>
    public string Provider { get; set; } = "Sqlite";
    public string? SqlServerConnectionString { get; set; }
    public string? OracleConnectionString { get; set; }
}

/// <summary>
/// Loads, saves and tests the database provider choice. The saved choice lives in
/// database-provider.json under the content root and wins over the "Database" configuration section.
/// </summary>
public static class DatabaseProviderStore
{
    private const string FileName = "database-provider.json";
    private const string ConfigSection = "Database";

    public static DatabaseProviderConfig Load(IHostEnvironment env, IConfiguration config)
    {
        var path = Path.Combine(env.ContentRootPath, FileName);
        if (File.Exists(path))
        {
            return JsonSerializer.Deserialize<DatabaseProviderConfig>(File.ReadAllText(path)) ?? new DatabaseProviderConfig();
        }

        return config.GetSection(ConfigSection).Get<DatabaseProviderConfig>() ?? new DatabaseProviderConfig();
    }

    public static void Save(IHostEnvironment env, DatabaseProviderConfig cfg) =>
        File.WriteAllText(
            Path.Combine(env.ContentRootPath, FileName),
            JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Opens a connection with the chosen provider; failures come back as a German message.</summary>
    public static async Task<(bool Success, string Message)> TestAsync(DatabaseProviderConfig cfg, CancellationToken ct)
    {
        try
        {
            await using var connection = CreateConnection(cfg, ":memory:");
            await connection.OpenAsync(ct).ConfigureAwait(false);
            return (true, $"Verbindung mit {cfg.Provider} erfolgreich (Server-Version {connection.ServerVersion}).");
        }
        catch (ArgumentException ex)
        {
            return (false, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, $"Verbindung mit {cfg.Provider} fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates an unopened connection. SQLite uses <paramref name="sqliteDataSource"/>; the other
    /// providers need their connection string. Throws ArgumentException for an unknown provider or a
    /// missing connection string.
    /// </summary>
    internal static DbConnection CreateConnection(DatabaseProviderConfig cfg, string sqliteDataSource)
    {
        switch (cfg.Provider?.Trim().ToLowerInvariant())
        {
            case "sqlite":
                return new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sqliteDataSource, Pooling = false }.ToString());
            case "sqlserver":
                return new SqlConnection(Required(cfg.SqlServerConnectionString, "SQL Server"));
            case "oracle":
                return new OracleConnection(Required(cfg.OracleConnectionString, "Oracle"));
            default:
                throw new ArgumentException($"Unbekannter Datenbank-Provider „{cfg.Provider}“ (erlaubt: Sqlite, SqlServer, Oracle).");
        }
    }

    private static string Required(string? connectionString, string name) =>
        string.IsNullOrWhiteSpace(connectionString)
            ? throw new ArgumentException($"Verbindungszeichenfolge für {name} fehlt.")
            : connectionString;
}
