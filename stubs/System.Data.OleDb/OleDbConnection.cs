// Stand-in for the Windows-only ACE OLEDB provider, running on SQLite: the connection, its
// transactions, schema tables and errors, with only the members that MitaVio.Access calls.
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

/// <summary>OLE DB type codes, as the schema tables report them in DATA_TYPE.</summary>
public enum OleDbType { SmallInt = 2, Integer = 3, Single = 4, Double = 5, Currency = 6, Date = 7, Boolean = 11, UnsignedTinyInt = 17, WChar = 130, VarWChar = 202, LongVarWChar = 203 }

public static class OleDbSchemaGuid
{
    public static readonly Guid Tables = new("5b1d6b3e-0001-4c1e-9a2f-6d6974615669");
    public static readonly Guid Columns = new("5b1d6b3e-0002-4c1e-9a2f-6d6974615669");
    public static readonly Guid Indexes = new("5b1d6b3e-0003-4c1e-9a2f-6d6974615669");
    public static readonly Guid Primary_Keys = new("5b1d6b3e-0004-4c1e-9a2f-6d6974615669");
}

public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
{
    public string Provider { set => this["Provider"] = value; }
    public string DataSource { get => TryGetValue("Data Source", out var value) ? Convert.ToString(value) ?? "" : ""; set => this["Data Source"] = value; }
    public bool PersistSecurityInfo { set => this["Persist Security Info"] = value; }
}

public sealed class OleDbError(int nativeError, string message)
{
    public int NativeError { get; } = nativeError;
    public string Message { get; } = message;
}

public sealed class OleDbException : ExternalException
{
    // E_FAIL, the HRESULT the provider gives for engine errors.
    internal OleDbException(SqliteException error) : base(error.Message, unchecked((int)0x80004005))
    {
        // A busy or locked database carries Access's "could not update; currently locked" number.
        Errors = [new(error.SqliteErrorCode is 5 or 6 ? 3218 : error.SqliteErrorCode, error.Message)];
    }
    public IReadOnlyList<OleDbError> Errors { get; }

    internal static T Run<T>(Func<T> action)
    {
        try { return action(); }
        catch (SqliteException error) { throw new OleDbException(error); }
    }
}

public sealed class OleDbTransaction : IDisposable
{
    readonly OleDbConnection connection;
    internal OleDbTransaction(OleDbConnection connection)
    {
        this.connection = connection;
        Inner = OleDbException.Run(() => connection.Inner.BeginTransaction());
    }
    internal SqliteTransaction? Inner { get; private set; }
    public void Commit() { OleDbException.Run(() => { Inner!.Commit(); return 0; }); Dispose(); }
    /// <summary>What was not committed is rolled back.</summary>
    public void Dispose()
    {
        Inner?.Dispose(); Inner = null;
        if (connection.Transaction == this) connection.Transaction = null;
    }
}

public sealed class OleDbConnection(string connectionString) : IDisposable
{
    internal SqliteConnection Inner { get; } = Create(connectionString);
    internal OleDbTransaction? Transaction { get; set; }

    static SqliteConnection Create(string connectionString)
    {
        // Only Data Source and Mode are read; Provider and every other key are ignored, whereas
        // the real connection loads the named provider and fails without one.
        var options = new OleDbConnectionStringBuilder { ConnectionString = connectionString };
        var readOnly = options.TryGetValue("Mode", out var mode) && string.Equals(Convert.ToString(mode), "Read", StringComparison.OrdinalIgnoreCase);
        // The file must exist, as with Access; a short timeout makes a locked database fail quickly.
        return new(new SqliteConnectionStringBuilder { DataSource = options.DataSource, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 1 }.ConnectionString);
    }

    public void Open()
    {
        OleDbException.Run(() => { Inner.Open(); return 0; });
        // StrComp(a, b, 0): binary comparison by character code, Null when either side is Null.
        Inner.CreateFunction("StrComp", (string? a, string? b, long mode) => a is null || b is null ? (int?)null : Math.Sign(string.CompareOrdinal(a, b)));
    }

    public OleDbTransaction BeginTransaction() => Transaction = new OleDbTransaction(this);

    public static void ReleaseObjectPool() => SqliteConnection.ClearAllPools();

    /// <summary>
    /// Only the Tables, Columns, Indexes and Primary_Keys schemas are served, each with a few of
    /// the columns the real rowsets carry. Of the restrictions, only the table name at index 2 and,
    /// for Tables, the type at index 3 are applied. The real method supports more schemas and
    /// returns more columns.
    /// </summary>
    public DataTable GetOleDbSchemaTable(Guid schema, object?[]? restrictions)
    {
        var table = new DataTable();
        string? Restriction(int index) => restrictions is { } r && r.Length > index ? r[index] as string : null;
        var tables = Query("SELECT [name] FROM sqlite_master WHERE [type]='table' AND [name] NOT LIKE 'sqlite%' AND (? IS NULL OR [name]=? COLLATE NOCASE)", Restriction(2), Restriction(2)).Select(row => (string)row[0]).ToList();
        if (schema == OleDbSchemaGuid.Tables)
        {
            Add(table, ("TABLE_NAME", typeof(string)), ("TABLE_TYPE", typeof(string)));
            if (Restriction(3) is null or "TABLE") foreach (var name in tables) table.Rows.Add(name, "TABLE");
        }
        else if (schema == OleDbSchemaGuid.Columns || schema == OleDbSchemaGuid.Primary_Keys)
        {
            Add(table, ("TABLE_NAME", typeof(string)), ("COLUMN_NAME", typeof(string)), ("ORDINAL_POSITION", typeof(int)), ("DATA_TYPE", typeof(int)), ("CHARACTER_MAXIMUM_LENGTH", typeof(long)), ("IS_NULLABLE", typeof(bool)));
            foreach (var name in tables)
                foreach (var column in Query("SELECT [cid],[name],[type],[notnull],[pk] FROM pragma_table_info(?)", name))
                {
                    var type = (string)column[2]; var key = (int)column[4] > 0;
                    var size = Regex.Match(type, @"^TEXT\s*\((\d+)\)", RegexOptions.IgnoreCase);
                    // Primary_Keys rows reuse the Columns layout, keeping only key columns, unlike
                    // the real rowset, which has PK_NAME and ORDINAL and no DATA_TYPE.
                    if (schema == OleDbSchemaGuid.Columns || key)
                        table.Rows.Add(name, column[1], (int)column[0] + 1, (int)TypeCode(type), size.Success ? long.Parse(size.Groups[1].Value) : DBNull.Value, (int)column[3] == 0 && !key);
                }
        }
        else if (schema == OleDbSchemaGuid.Indexes)
        {
            Add(table, ("TABLE_NAME", typeof(string)), ("INDEX_NAME", typeof(string)), ("COLUMN_NAME", typeof(string)), ("ORDINAL_POSITION", typeof(int)), ("UNIQUE", typeof(bool)));
            foreach (var name in tables)
                foreach (var index in Query("SELECT [name],[unique] FROM pragma_index_list(?)", name))
                    foreach (var column in Query("SELECT [seqno],[name] FROM pragma_index_info(?)", index[0]))
                        table.Rows.Add(name, index[0], column[1], (int)column[0] + 1, (int)index[1] == 1);
        }
        else throw new ArgumentException("Unsupported schema.", nameof(schema));
        return table;
    }

    /// <summary>The OLE DB type code of a declared column type.</summary>
    internal static OleDbType TypeCode(string declared) => declared.ToUpperInvariant() switch
    {
        var t when t.StartsWith("DATETIME") => OleDbType.Date,
        var t when t.StartsWith("INTEGER") || t.StartsWith("COUNTER") => OleDbType.Integer,
        "SMALLINT" => OleDbType.SmallInt,
        "BYTE" => OleDbType.UnsignedTinyInt,
        "BIT" => OleDbType.Boolean,
        "DOUBLE" => OleDbType.Double,
        "SINGLE" => OleDbType.Single,
        "CURRENCY" => OleDbType.Currency,
        _ => OleDbType.WChar
    };

    static void Add(DataTable table, params (string Name, Type Type)[] columns) { foreach (var (name, type) in columns) table.Columns.Add(name, type); }

    List<object[]> Query(string sql, params object?[] values)
    {
        using var command = new OleDbCommand(sql, this);
        foreach (var value in values) command.Parameters.AddWithValue("?", value);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray());
        return rows;
    }

    public void Dispose() { Transaction?.Dispose(); Inner.Dispose(); }
}
