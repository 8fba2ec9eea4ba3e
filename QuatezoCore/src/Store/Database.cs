using System;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Quatezo.Core.Store;

/// <summary>The encrypted database the client keeps its state in.</summary>
public sealed class Database : IDisposable
{
    readonly SqliteConnection connection;

    /// <summary>
    /// The native SQLite provider must be initialised once before any connection is created.
    /// </summary>
    static Database() => SQLitePCL.Batteries_V2.Init();
    Database(SqliteConnection connection) => this.connection = connection;

    /// <summary>Open (or create) the database at path, migrating it if needed.</summary>
    public static Database Open(string path, string key)
    {
        // Password sets the key the encrypted database is opened with.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Password = key,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            // Foreign-key enforcement is per connection in SQLite and must be set on every open.
            Exec(connection, "PRAGMA foreign_keys = ON");
            Migrations.Apply(connection);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        return new Database(connection);
    }

    public long Version => (long)Scalar("PRAGMA user_version")!;

    internal SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    internal object? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteScalar();
    }

    internal static void Exec(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => connection.Dispose();
}

/// <summary>
/// Database key management. A key is 32 random bytes, named by the
/// account it belongs to, kept in <see cref="IKeyStore"/>.
/// </summary>
public static class DatabaseKey
{
    /// <summary>The key for account, creating and storing one the first time.</summary>
    public static string? For(IKeyStore keys, string account)
    {
        var name = "db/" + account;
        var existing = keys.Load(name);
        // An existing key is always reused; a new one would not open an existing database.
        if (existing is not null) return existing;

        // 32 bytes give a 64-character lowercase hex string.
        var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // If the store fails to save, null is returned instead of a key that would be lost on the
        // next call.
        return keys.Save(name, fresh) ? fresh : null;
    }
}
