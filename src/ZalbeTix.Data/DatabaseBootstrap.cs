/*
 * Makes sure the configured database exists. If the given connection opens, nothing else happens.
 * Otherwise a Windows-authenticated server connection checks for the Initial Catalog and creates
 * it when it is missing. Errors on that second connection are not caught and reach the caller.
 */
using Microsoft.Data.SqlClient;

namespace ZalbeTix.Data;

/// <summary>
/// Uygulama ilk çalıştırıldığında eksik veritabanını sihirbazsız kurar.
/// </summary>
public static class DatabaseBootstrap
{
    /// <summary>
    /// Bağlantı dizesine erişilebiliyorsa hiçbir iş yapmadan (true) döner.
    /// Aksi hâlde sunucuya Integrated Security ile bağlanıp eksik veritabanını oluşturur; veritabanı zaten varsa
    /// bağlantı dizesinin açılamama hatasını (false) döner.
    /// </summary>
    public static async Task<(bool Ok, string Message)> EnsureDatabaseAsync(string connectionString, CancellationToken ct = default)
    {
        // Kept so that, when the database turns out to exist, the caller sees why the first open
        // actually failed.
        Exception? openError = null;
        using (var already = new SqlConnection(connectionString))
        {
            try
            {
                await already.OpenAsync(ct).ConfigureAwait(false);
                return (true, "Veritabanı hazır.");
            }
            catch (Exception ex) { openError = ex; /* bootstrap'e geç */ }
        }

        var target = new SqlConnectionStringBuilder(connectionString);
        var initial = target.InitialCatalog;
        if (string.IsNullOrWhiteSpace(initial))
            return (false, "Bağlantı dizesinde Initial Catalog yok.");

        // No catalog is named here; only the server, the encryption settings and a 5-second
        // timeout are taken from the target.
        var masterBuilder = new SqlConnectionStringBuilder
        {
            DataSource = target.DataSource,
            IntegratedSecurity = true,
            Encrypt = target.Encrypt,
            TrustServerCertificate = target.TrustServerCertificate,
            ConnectTimeout = 5
        };

        using (var con = new SqlConnection(masterBuilder.ConnectionString))
        {
            await con.OpenAsync(ct).ConfigureAwait(false);
            using var probe = con.CreateCommand();
            probe.CommandText = "SELECT DB_ID(@Name)";
            probe.Parameters.AddWithValue("@Name", initial);
            // DB_ID gives NULL, read as DBNull, for an unknown name; any other value means the
            // database exists.
            if (await probe.ExecuteScalarAsync(ct).ConfigureAwait(false) is not DBNull)
                return (false, openError!.Message);
            using var cmd = con.CreateCommand();
            // CREATE DATABASE takes no parameter for the name, so it is bracket-quoted with each ]
            // doubled: a]b becomes [a]]b].
            cmd.CommandText = "IF DB_ID(@Name) IS NULL\n" +
                              $"    CREATE DATABASE [{initial.Replace("]", "]]")}]";
            cmd.Parameters.AddWithValue("@Name", initial);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        return (true, "Veritabanı oluşturuldu.");
    }
}
