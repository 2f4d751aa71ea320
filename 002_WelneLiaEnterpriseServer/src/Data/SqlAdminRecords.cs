namespace WelneLia.Enterprise.Server.Data;

/// <summary>
/// DTOs returned by the read-only metadata + limited-query endpoints. Kept in the
/// Server.Data namespace so both the API surface (module Admin) and the provider
/// implementation can reference them without a circular package dependency.
/// </summary>
public sealed record SqlAdminColumnInfo(
    string Name,
    string DataType,
    bool NotNull,
    bool PrimaryKey,
    string? DefaultValue);

/// <summary>
/// An index and the names of the columns it covers.
/// </summary>
public sealed record SqlAdminIndexInfo(
    string Name,
    bool Unique,
    IReadOnlyList<string> Columns);

public sealed record SqlAdminTableSummary(
    string Name,
    string Type,
    long RowCount);

/// <summary>
/// Schema overview, with tables and views kept in separate lists.
/// </summary>
public sealed record SqlAdminSchemaResult(
    string Provider,
    string DatabasePath,
    IReadOnlyList<SqlAdminTableSummary> Tables,
    IReadOnlyList<SqlAdminTableSummary> Views);

/// <summary>
/// One table or view in full; each sample row maps a column name to its value, and a value may be
/// null.
/// </summary>
public sealed record SqlAdminTableDetail(
    string Name,
    string Type,
    long RowCount,
    IReadOnlyList<SqlAdminColumnInfo> Columns,
    IReadOnlyList<SqlAdminIndexInfo> Indexes,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> SampleRows);
