/*
 * Supplies a new, unopened SqlConnection on each Create call. A null connection string is stored
 * as empty, which IsConfigured reports as not configured.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ZalbeTix.Core.Abstractions;

namespace ZalbeTix.Data;

public sealed class SqlConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;
    public SqlConnectionFactory(string connectionString) => _connectionString = connectionString ?? string.Empty;
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_connectionString);
    public string ConnectionString => _connectionString;
    public IDbConnection Create() => new SqlConnection(_connectionString);
}
