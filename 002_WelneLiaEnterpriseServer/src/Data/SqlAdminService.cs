/*
 * Gives admin access to the database that FleetDatabase has open: GetSchema, GetTableDetail and
 * ExecuteQuery for every provider, and Backup and Optimize for SQLite only. Each public method
 * borrows the connection through _db.WithConnection and builds its commands with Prepare, reads
 * rows through Rows and Value, and quotes identifiers with Quote. The provider string picks the
 * SQL dialect. Any value other than "SqlServer" or "Oracle" gets the SQLite statements.
 * GetTableDetail relies on ListObjects: a table name is used in SQL only in the spelling the
 * catalogue returned.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Server.Data;

/// <summary>
/// IsReadQuery is true when the statement produced a result set. AffectedRows is set only for other
/// statements, Error only when Ok is false, and RowCount always equals Rows.Count.
/// </summary>
public sealed record SqlAdminQueryResult(
    bool Ok,
    bool IsReadQuery,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    int RowCount,
    bool Truncated,
    int? AffectedRows,
    long ElapsedMs,
    string? Error
);

/// <summary>
/// FilePath and SizeBytes are set only on success.
/// </summary>
public sealed record SqlAdminBackupResult(
    bool Ok,
    string Message,
    string? FilePath,
    long? SizeBytes
);

public sealed record SqlAdminOptimizeResult(
    bool Ok,
    string Message
);

/// <summary>
/// Read-mostly admin access to the fleet database that FleetDatabase has open: schema, table
/// detail, ad-hoc statements, and for SQLite backup and optimize. Table names reach SQL only after
/// they were found in the schema; catalogue lookups take the name as a parameter.
/// </summary>
public sealed class EnterpriseSqlAdminService
{
    /// <summary>
    /// Caps the rows ExecuteQuery returns. SampleRows caps the preview rows in GetTableDetail.
    /// </summary>
    private const int MaxRows = 500;
    private const int SampleRows = 20;
    /// <summary>
    /// Appended to the refusal message that Backup and Optimize return for non-SQLite providers.
    /// </summary>
    private const string ServerToolsMessage =
        "Für SQL Server und Oracle übernehmen das die Werkzeuge des Datenbankservers (Backup/Wartungspläne).";

    private readonly FleetDatabase _db;
    private readonly IHostEnvironment _env;

    public EnterpriseSqlAdminService(FleetDatabase db, IHostEnvironment env)
    {
        _db = db;
        _env = env;
    }

    /// <summary>
    /// Runs one COUNT(*) per table and view on the same connection, so the call takes longer as
    /// tables grow. The split by Type works because ListObjects yields only "table" or "view".
    /// </summary>
    public SqlAdminSchemaResult GetSchema() => _db.WithConnection(c =>
    {
        var objects = ListObjects(c).Select(o => new SqlAdminTableSummary(o.Name, o.Type, CountRows(c, o.Name))).ToList();
        return new SqlAdminSchemaResult(_db.Provider, _db.DatabasePath,
            objects.Where(o => o.Type == "table").ToList(),
            objects.Where(o => o.Type == "view").ToList());
    });

    /// <summary>Throws KeyNotFoundException when <paramref name="name"/> is no table or view of the schema.</summary>
    public SqlAdminTableDetail GetTableDetail(string name) => _db.WithConnection(c =>
    {
        // The match ignores case, but from here on the catalogue's spelling is used. For example,
        // "trips" finds "Trips", and "Trips" goes into the SQL. With no match, the default tuple
        // leaves table null.
        var (table, type) = ListObjects(c).FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            throw new KeyNotFoundException($"Tabelle oder View „{name}“ nicht gefunden.");
        }

        // Each column query returns name, type, not-null flag, default and primary-key value, in
        // that order, which is why the mapping below reads the key at index 4 and the default at
        // 3. Each index query returns one row per indexed column: index name, unique flag, column
        // name.
        var (columnsSql, indexesSql) = _db.Provider switch
        {
            "SqlServer" => (
                "SELECT c.COLUMN_NAME, c.DATA_TYPE, CASE c.IS_NULLABLE WHEN 'NO' THEN 1 ELSE 0 END, c.COLUMN_DEFAULT, "
                + "(SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON k.CONSTRAINT_NAME = tc.CONSTRAINT_NAME "
                + "WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY' AND tc.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME) "
                + "FROM INFORMATION_SCHEMA.COLUMNS c WHERE c.TABLE_NAME = @t ORDER BY c.ORDINAL_POSITION",
                "SELECT i.name, i.is_unique, col.name FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id "
                + "JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id WHERE i.object_id = OBJECT_ID(@t) ORDER BY i.name, ic.key_ordinal"),
            "Oracle" => (
                "SELECT c.column_name, c.data_type, CASE c.nullable WHEN 'N' THEN 1 ELSE 0 END, c.data_default, "
                + "(SELECT COUNT(*) FROM user_cons_columns cc JOIN user_constraints k ON k.constraint_name = cc.constraint_name "
                + "WHERE k.constraint_type = 'P' AND cc.table_name = c.table_name AND cc.column_name = c.column_name) "
                + "FROM user_tab_columns c WHERE c.table_name = @t ORDER BY c.column_id",
                "SELECT i.index_name, CASE i.uniqueness WHEN 'UNIQUE' THEN 1 ELSE 0 END, c.column_name FROM user_indexes i "
                + "JOIN user_ind_columns c ON c.index_name = i.index_name WHERE i.table_name = @t ORDER BY i.index_name, c.column_position"),
            _ => (
                "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@t) ORDER BY cid",
                "SELECT il.name, il.\"unique\", ii.name FROM pragma_index_list(@t) il JOIN pragma_index_info(il.name) ii ORDER BY il.name, ii.seqno")
        };

        // A non-zero key value marks a key column. On SQLite this is the column's position in the
        // key, and on the other providers it is a count of matching primary-key constraints. A
        // null default stays null; others are trimmed.
        var columns = Rows(c, columnsSql, table)
            .Select(r => new SqlAdminColumnInfo(Convert.ToString(r[0])!, Convert.ToString(r[1]) ?? string.Empty,
                Convert.ToInt64(r[2]) != 0, Convert.ToInt64(r[4]) != 0, Convert.ToString(r[3])?.Trim()))
            .ToList();
        // Rows are grouped per index, and uniqueness comes from the first row. For example,
        // (ix_a,1,x),(ix_a,1,y) becomes ix_a, unique, [x, y], with column order kept from the
        // ORDER BY.
        var indexes = Rows(c, indexesSql, table)
            .GroupBy(r => Convert.ToString(r[0])!)
            .Select(g => new SqlAdminIndexInfo(g.Key, Convert.ToInt64(g.First()[1]) != 0, g.Select(r => Convert.ToString(r[2])!).ToList()))
            .ToList();

        // The name is interpolated only after Quote, and only in the catalogue's spelling.
        var sampleSql = _db.Provider switch
        {
            "SqlServer" => $"SELECT TOP {SampleRows} * FROM {Quote(table)}",
            "Oracle" => $"SELECT * FROM {Quote(table)} FETCH FIRST {SampleRows} ROWS ONLY",
            _ => $"SELECT * FROM {Quote(table)} LIMIT {SampleRows}"
        };
        using var command = Prepare(c, sampleSql, null);
        using var reader = command.ExecuteReader();
        var samples = new List<IReadOnlyDictionary<string, object?>>();
        while (reader.Read())
        {
            // Each sample row is keyed by column name, and binary values come back as Base64
            // through Value.
            samples.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => Value(reader, i)));
        }

        return new SqlAdminTableDetail(table, type, CountRows(c, table), columns, indexes, samples);
    });

    /// <summary>
    /// Runs one statement. A read returns up to 500 rows (Truncated when there were more), any other
    /// statement its affected rows; an empty statement or a database error comes back with Ok false.
    /// </summary>
    public SqlAdminQueryResult ExecuteQuery(string? sql)
    {
        // Started before the empty check, so ElapsedMs also covers the wait for the connection.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(sql))
        {
            return new SqlAdminQueryResult(false, false, [], [], 0, false, null, 0, "Keine SQL-Anweisung angegeben.");
        }

        try
        {
            return _db.WithConnection(c =>
            {
                // Surrounding whitespace and every trailing semicolon are removed, so "SELECT 1;;
                // " becomes "SELECT 1". ExecuteReader also serves statements that return no rows.
                using var command = Prepare(c, sql.Trim().TrimEnd(';'), null);
                using var reader = command.ExecuteReader();
                // A result set is detected by its columns, not by the statement's text.
                if (reader.FieldCount > 0)
                {
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    var rows = new List<IReadOnlyList<object?>>();
                    // The count is checked before Read, so no row past the cap is consumed here.
                    while (rows.Count < MaxRows && reader.Read())
                    {
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Value(reader, i)).ToList());
                    }

                    // One extra Read detects more rows. With 501 rows, 500 are kept and Truncated
                    // is true. With exactly 500, the Read fails and Truncated is false.
                    var truncated = rows.Count == MaxRows && reader.Read();
                    return new SqlAdminQueryResult(true, true, columns, rows, rows.Count, truncated, null, watch.ElapsedMilliseconds, null);
                }

                // RecordsAffected is read after Close, when the provider has its final count. It
                // may be -1 when the provider reports none.
                reader.Close();
                return new SqlAdminQueryResult(true, false, [], [], 0, false, reader.RecordsAffected, watch.ElapsedMilliseconds, null);
            });
        }
        catch (Exception ex)
        {
            return new SqlAdminQueryResult(false, false, [], [], 0, false, null, watch.ElapsedMilliseconds, ex.Message);
        }
    }

    /// <summary>Copies the SQLite database to backups/ under the content root.</summary>
    public SqlAdminBackupResult Backup()
    {
        if (_db.Provider != "Sqlite")
        {
            return new SqlAdminBackupResult(false, "Backup wird hier nur für SQLite unterstützt. " + ServerToolsMessage, null, null);
        }

        try
        {
            // CreateDirectory also returns an existing folder. The file name carries UTC time to
            // the second.
            var folder = Directory.CreateDirectory(Path.Combine(_env.ContentRootPath, "backups")).FullName;
            var path = Path.Combine(folder, $"welnelia-enterprise-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");
            _db.WithConnection(c =>
            {
                // Pooling is off so that the target's file handle is released on dispose, before
                // FileInfo reads the size. The cast holds because the provider was checked above.
                using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
                ((SqliteConnection)c).BackupDatabase(target);
                return true;
            });
            var size = new FileInfo(path).Length;
            return new SqlAdminBackupResult(true, $"Backup erstellt: {path} ({size} Bytes).", path, size);
        }
        catch (Exception ex)
        {
            return new SqlAdminBackupResult(false, "Backup fehlgeschlagen: " + ex.Message, null, null);
        }
    }

    /// <summary>VACUUM and ANALYZE on SQLite.</summary>
    public SqlAdminOptimizeResult Optimize()
    {
        if (_db.Provider != "Sqlite")
        {
            return new SqlAdminOptimizeResult(false, "Optimierung wird hier nur für SQLite unterstützt. " + ServerToolsMessage);
        }

        try
        {
            _db.WithConnection(c =>
            {
                // VACUUM rewrites the database file and ANALYZE refreshes query-planner
                // statistics. SQLite does not allow VACUUM inside an open transaction.
                foreach (var statement in new[] { "VACUUM", "ANALYZE" })
                {
                    using var command = Prepare(c, statement, null);
                    command.ExecuteNonQuery();
                }

                return true;
            });
            return new SqlAdminOptimizeResult(true, "Datenbank optimiert (VACUUM, ANALYZE).");
        }
        catch (Exception ex)
        {
            return new SqlAdminOptimizeResult(false, "Optimierung fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Type is normalised to "table" or "view". SQLite leaves out its internal sqlite_ objects, and
    /// Oracle lists only the current user's tables and views.
    /// </summary>
    private List<(string Name, string Type)> ListObjects(DbConnection c)
    {
        var sql = _db.Provider switch
        {
            "SqlServer" => "SELECT TABLE_NAME, CASE TABLE_TYPE WHEN 'VIEW' THEN 'view' ELSE 'table' END FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME",
            "Oracle" => "SELECT table_name, 'table' FROM user_tables UNION ALL SELECT view_name, 'view' FROM user_views ORDER BY 1",
            _ => "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%' ORDER BY name"
        };
        return Rows(c, sql, null).Select(r => (Convert.ToString(r[0])!, Convert.ToString(r[1])!)).ToList();
    }

    /// <summary>
    /// Callers pass names from ListObjects, and the name is still quoted before interpolation.
    /// </summary>
    private long CountRows(DbConnection c, string table)
    {
        using var command = Prepare(c, $"SELECT COUNT(*) FROM {Quote(table)}", null);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// SQL Server uses brackets with ] doubled, so a]b becomes [a]]b]. Other providers use double
    /// quotes with " doubled, so a"b becomes "a""b". Double-quoted Oracle names are case-sensitive,
    /// so the exact catalogue spelling matters.
    /// </summary>
    private string Quote(string name) =>
        _db.Provider == "SqlServer" ? "[" + name.Replace("]", "]]") + "]" : "\"" + name.Replace("\"", "\"\"") + "\"";

    private static List<object?[]> Rows(DbConnection c, string sql, string? table)
    {
        using var command = Prepare(c, sql, table);
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Value(reader, i)).ToArray());
        }

        return rows;
    }

    /// <summary>A command with the table name, when given, as parameter @t (:t on Oracle, which also reads LONG columns whole).</summary>
    private static DbCommand Prepare(DbConnection c, string sql, string? table)
    {
        var command = c.CreateCommand();
        // BindByName makes Oracle bind :t by its name. A fetch size of -1 reads LONG values such
        // as data_default in full. @t is rewritten only when a table is given, so ad-hoc SQL
        // passes through unchanged.
        if (command is OracleCommand oracle)
        {
            oracle.BindByName = true;
            oracle.InitialLONGFetchSize = -1;
            if (table is not null)
            {
                sql = sql.Replace("@t", ":t");
            }
        }

        command.CommandText = sql;
        if (table is not null)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "t";
            parameter.Value = table;
            command.Parameters.Add(parameter);
        }

        return command;
    }

    /// <summary>
    /// DBNull becomes null, and byte arrays become Base64 text: for example, bytes 1, 2, 3 become
    /// "AQID". Other values pass through unchanged.
    /// </summary>
    private static object? Value(DbDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetValue(i) switch
    {
        byte[] bytes => Convert.ToBase64String(bytes),
        var value => value
    };
}
