// Stand-in for the Windows-only ACE OLEDB provider, running on SQLite: commands, their
// positional parameters and the data reader, translating the Access SQL that MitaVio.Access runs.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbParameter
{
    public OleDbType OleDbType { get; set; }
    public object? Value { get; set; }
}

public sealed class OleDbParameterCollection
{
    readonly List<OleDbParameter> items = [];
    public OleDbParameter this[int index] => items[index];
    internal int Count => items.Count;
    public OleDbParameter Add(OleDbParameter parameter) { items.Add(parameter); return parameter; }
    /// <summary>Parameters bind by position: the name is not used.</summary>
    public OleDbParameter Add(string name, OleDbType type) => Add(new OleDbParameter { OleDbType = type });
    public OleDbParameter AddWithValue(string name, object? value) => Add(new OleDbParameter { Value = value });
}

public sealed class OleDbCommand(string sql, OleDbConnection connection, OleDbTransaction? transaction = null) : IDisposable
{
    /// <summary>Dates are stored as one fixed, sortable text form, so comparisons and re-reads match exactly.</summary>
    internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    public OleDbParameterCollection Parameters { get; } = new();

    public int ExecuteNonQuery() { using var command = Prepare(); return OleDbException.Run(command.ExecuteNonQuery); }
    public object? ExecuteScalar()
    {
        using var reader = ExecuteReader();
        return reader.Read() ? reader[0] : null;
    }
    public OleDbDataReader ExecuteReader() { var command = Prepare(); return new(command, OleDbException.Run(command.ExecuteReader)); }
    /// <summary>
    /// Does nothing in this stub, unlike OleDbCommand, which releases its resources; here each
    /// execution makes its own SQLite command, disposed after ExecuteNonQuery or by the reader.
    /// </summary>
    public void Dispose() { }

    SqliteCommand Prepare()
    {
        var command = connection.Inner.CreateCommand();
        // A command always runs inside the connection's open transaction.
        command.Transaction = (transaction ?? connection.Transaction)?.Inner;
        command.CommandText = Translate(sql);
        // Only each parameter's value is bound, as @p0, @p1 and so on in order; its OleDbType is
        // ignored, whereas the real provider binds with the declared type.
        for (var i = 0; i < Parameters.Count; i++)
            command.Parameters.AddWithValue("@p" + i, Parameters[i].Value switch { null => DBNull.Value, DateTime date => date.ToString(DateFormat, CultureInfo.InvariantCulture), var value => value });
        return command;
    }

    /// <summary>Rewrites the Access SQL that SQLite lacks: positional ?, TOP n, @@IDENTITY, COUNTER and case-insensitive text columns.</summary>
    static string Translate(string sql)
    {
        var text = new StringBuilder(); var index = 0;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            // Quoted strings and [bracketed] names are copied as they are.
            if (c is '\'' or '"' or '[')
            {
                var end = sql.IndexOf(c == '[' ? ']' : c, i + 1);
                end = end < 0 ? sql.Length - 1 : end;
                text.Append(sql, i, end - i + 1); i = end;
            }
            else if (c == '?') text.Append("@p").Append(index++);
            else text.Append(c);
        }
        sql = text.ToString().Replace("@@IDENTITY", "last_insert_rowid()", StringComparison.OrdinalIgnoreCase);
        if (Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline) is { Success: true } top) sql = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
        if (Regex.IsMatch(sql, @"^\s*CREATE\s+TABLE", RegexOptions.IgnoreCase))
        {
            sql = Regex.Replace(sql, @"\bCOUNTER(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(LONGTEXT|TEXT\s*\(\s*\d+\s*\)|TEXT)(?=[\s,)])", "$1 COLLATE NOCASE", RegexOptions.IgnoreCase);
        }
        return sql;
    }
}

public sealed class OleDbDataReader : IDisposable
{
    readonly SqliteCommand command;
    readonly SqliteDataReader reader;
    internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader) { this.command = command; this.reader = reader; }

    public int FieldCount => reader.FieldCount;
    public bool Read() => OleDbException.Run(reader.Read);
    public string GetName(int index) => reader.GetName(index);
    public bool IsDBNull(int index) => reader.IsDBNull(index);
    public string GetString(int index) => (string)GetValue(index);
    /// <summary>
    /// Converts whatever the column holds, such as a long or numeric text, unlike OleDbDataReader,
    /// which throws InvalidCastException when the column is not a 32-bit integer.
    /// </summary>
    public int GetInt32(int index) => Convert.ToInt32(GetValue(index), CultureInfo.InvariantCulture);
    public object this[int index] => GetValue(index);
    /// <summary>
    /// An unknown name throws InvalidOperationException from First here, where OleDbDataReader
    /// throws IndexOutOfRangeException.
    /// </summary>
    public object this[string name] => GetValue(Enumerable.Range(0, FieldCount).First(i => GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Values come back as the column's declared type, as Access returns them; computed integers as int.</summary>
    public object GetValue(int index)
    {
        var value = reader.GetValue(index);
        if (value is DBNull) return value;
        var declared = reader.GetDataTypeName(index).ToUpperInvariant();
        if (value is string text) return declared.StartsWith("DATETIME") ? DateTime.ParseExact(text, OleDbCommand.DateFormat, CultureInfo.InvariantCulture) : text;
        if (value is not (long or double)) return value;
        return OleDbConnection.TypeCode(declared) switch
        {
            OleDbType.Boolean => Convert.ToInt64(value) != 0,
            OleDbType.SmallInt => Convert.ToInt16(value),
            OleDbType.UnsignedTinyInt => Convert.ToByte(value),
            OleDbType.Double => Convert.ToDouble(value),
            OleDbType.Single => Convert.ToSingle(value),
            OleDbType.Currency => Convert.ToDecimal(value),
            _ when value is long number and >= int.MinValue and <= int.MaxValue => (int)number,
            _ => value
        };
    }

    public void Dispose() { reader.Dispose(); command.Dispose(); }
}
