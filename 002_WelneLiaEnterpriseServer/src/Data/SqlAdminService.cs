using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Server.Data;

/// <summary>
/// AffectedRows and Error are nullable, so a result may leave either unset.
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
/// FilePath and SizeBytes are nullable, so a result may name no file.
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
