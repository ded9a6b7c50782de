// Stand-in for Microsoft SQL Server (not the real server): the contract between the TDS wire side (Tds*.cs)
// and the engine that runs the project's T-SQL on PostgreSQL (Engine*.cs).
namespace SqlServerStandIn;

/// <summary>Column and parameter types, as far as the project uses them.</summary>
public enum ColType { Int, BigInt, SmallInt, TinyInt, Bit, Decimal, Float, DateTime2, DateTime, Date, Guid, NVarChar }

/// <summary>A result column. Precision/Scale for Decimal only.</summary>
public sealed record Column(string Name, ColType Type, byte Precision = 0, byte Scale = 0);

/// <summary>A parameter as SqlClient sent it (Name without '@'). Value: int, long, short, byte, bool, decimal,
/// double, DateTime, Guid, string or null. DeclaredType is the text from @params, e.g. "nvarchar(4000)".</summary>
public sealed record Param(string Name, ColType Type, object? Value, string DeclaredType);

/// <summary>One statement's outcome: a result set when Columns is set (Rows hold int, long, short, byte, bool,
/// decimal, double, DateTime, Guid, string or null, one per column), else a row count (null = no count).</summary>
public sealed class StatementResult
{
    public IReadOnlyList<Column>? Columns { get; init; }
    public List<object?[]> Rows { get; init; } = new();
    public long? RowCount { get; init; }
}

/// <summary>An error the client sees as SqlException.</summary>
public sealed class SqlError : Exception
{
    public int Number { get; }
    public byte Severity { get; }
    public SqlError(int number, string message, byte severity = 16) : base(message) { Number = number; Severity = severity; }
}
