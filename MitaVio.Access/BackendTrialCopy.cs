/*
 * Copies a fixed list of tables from an existing Access backend into a new prototype database in
 * an empty folder. The source is opened read-only. First, each table's destination columns are
 * checked against the source: every column must exist, have the same OLE DB type and not be
 * shorter. This runs before any row moves. Then, inside one destination transaction, each table is
 * emptied and refilled row by row with parameterized inserts. After commit, a text note records
 * the source path and import time.
 */
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Text.Json;

namespace MitaVio.Access;

/// <summary>
/// Records is the total number of rows inserted across all tables; Source is the absolute backend
/// path.
/// </summary>
public sealed record BackendCopyResult(string Folder, int Records, string Source);

public static class BackendTrialCopy
{
    /// <summary>
    /// Tables are checked and copied in this order, and each must exist in both databases.
    /// </summary>
    private static readonly string[] Tables = ["Inspectors", "Plants", "Slocs", "Field service returns", "Toolkits", "Vendor returns", "Default_Slocs", "Special delivery numbers", "Emails", "Status", "SNEP delivery numbers", "box_inventory", "INSP_acc", "Production Working Orders"];

    public static BackendCopyResult Create(string backend, string destination)
    {
        backend = Path.GetFullPath(backend);
        if (!Path.GetExtension(backend).Equals(".accdb", StringComparison.OrdinalIgnoreCase) || !File.Exists(backend)) throw new FileNotFoundException("Select an existing Access backend (.accdb).", backend);
        // A destination that does not exist, or exists but is empty, is accepted.
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new InvalidOperationException("Choose a new empty folder for this test copy.");
        var target = new PrototypeDatabase(destination);
        target.Initialize();
        // The source connection uses the target's provider, so both sides are read through the
        // same driver.
        var sourceBuilder = new OleDbConnectionStringBuilder { Provider = target.Provider, DataSource = backend, PersistSecurityInfo = false };
        sourceBuilder["Mode"] = "Read";
        using var source = new OleDbConnection(sourceBuilder.ConnectionString);
        source.Open();
        using var destinationConnection = target.Open(false);
        var schemas = new Dictionary<string, DataTable>();
        foreach (var table in Tables)
        {
            // The restriction array follows catalog, schema, table, column, so only the table name
            // filters the rows.
            using var expected = destinationConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object?[] { null, null, table, null })!;
            using var actual = source.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object?[] { null, null, table, null })!;
            // A table without column rows on either side counts as missing.
            if (expected.Rows.Count == 0 || actual.Rows.Count == 0) throw new InvalidOperationException("The backend is missing required table: " + table);
            foreach (DataRow column in expected.Rows)
            {
                // Columns are matched by name ignoring case; extra source columns are ignored.
                var sourceColumn = actual.Rows.Cast<DataRow>().SingleOrDefault(r => string.Equals((string)r["COLUMN_NAME"], (string)column["COLUMN_NAME"], StringComparison.OrdinalIgnoreCase));
                if (sourceColumn is null || Convert.ToInt32(sourceColumn["DATA_TYPE"]) != Convert.ToInt32(column["DATA_TYPE"])) throw new InvalidOperationException("Incompatible backend field: " + table + "." + column["COLUMN_NAME"]);
                // Runs only when both sides report a length; e.g. a destination length of 255
                // against a source of 100 throws, while a longer source passes.
                if (column["CHARACTER_MAXIMUM_LENGTH"] is not DBNull && sourceColumn["CHARACTER_MAXIMUM_LENGTH"] is not DBNull && Convert.ToInt64(sourceColumn["CHARACTER_MAXIMUM_LENGTH"]) < Convert.ToInt64(column["CHARACTER_MAXIMUM_LENGTH"])) throw new InvalidOperationException("Backend field is too short: " + table + "." + column["COLUMN_NAME"]);
            }
            // A copy is stored because expected is disposed at the end of each loop pass.
            schemas.Add(table, expected.Copy());
        }
        using var transaction = destinationConnection.BeginTransaction();
        var count = 0;
        try
        {
            foreach (var table in Tables)
            {
                // Sorting by ordinal keeps the SELECT list, the INSERT list and the parameters
                // aligned index by index.
                var columns = schemas[table].Rows.Cast<DataRow>().OrderBy(r => Convert.ToInt32(r["ORDINAL_POSITION"])).ToArray();
                // Closing brackets are doubled, so a name like a]b becomes [a]]b].
                var names = string.Join(",", columns.Select(c => "[" + ((string)c["COLUMN_NAME"]).Replace("]", "]]") + "]"));
                // Existing destination rows are deleted inside the transaction, so after commit
                // each table holds only the source rows.
                using var delete = new OleDbCommand("DELETE FROM [" + table + "]", destinationConnection, transaction);
                delete.ExecuteNonQuery();
                using var select = new OleDbCommand($"SELECT {names} FROM [{table}]", source);
                using var reader = select.ExecuteReader();
                using var insert = new OleDbCommand("INSERT INTO [" + table + "] (" + names + ") VALUES (" + string.Join(",", columns.Select(_ => "?")) + ")", destinationConnection, transaction);
                // Parameter types come from the destination's DATA_TYPE, which the Columns schema
                // reports as OLE DB type codes.
                foreach (var column in columns) insert.Parameters.Add(new OleDbParameter { OleDbType = (OleDbType)Convert.ToInt32(column["DATA_TYPE"]), Value = DBNull.Value });
                while (reader.Read())
                {
                    // Values map by position because the SELECT and INSERT share one column order.
                    for (var i = 0; i < columns.Length; i++) insert.Parameters[i].Value = reader.GetValue(i);
                    insert.ExecuteNonQuery();
                    count++;
                }
            }
            // The commit happens once, after every table is copied; an exception earlier leaves
            // nothing committed.
            transaction.Commit();
			// The note is written only after commit; the time uses the round-trip "O" format,
			// which includes the offset.
			File.WriteAllText(Path.Combine(target.DirectoryPath, "source-backend.txt"), backend + Environment.NewLine + "Read-only import at " + DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture));
			    return new BackendCopyResult(target.DirectoryPath, count, backend);
        }
        finally { foreach (var schema in schemas.Values) schema.Dispose(); }
    }
}
