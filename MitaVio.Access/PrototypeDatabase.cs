/*
 * Manages the Access databases this front end works with, through OLE DB, in three modes: a
 * configured backend (BackendPath set), a shared trial Prototype.accdb (SharedTrial), and a local
 * fixture built from embedded resources. ConnectBackend builds a throwaway local fixture to serve
 * as the reference schema, checks the backend's legacy and CSharp tables against it, and, when
 * preparing, creates what is missing before returning an instance bound to the backend. Open then
 * routes on the mode, and every connection it hands out has passed a marker-row check.
 * CreateCommand lets callers write SQL with the Prototype table names and have it work against
 * either layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace MitaVio.Access;

public sealed class PrototypeDatabase
{
    /// <summary>
    /// Marker text that every usable database must hold in its metadata table; Open, OpenExisting
    /// and the setup checks all compare against it ordinally.
    /// </summary>
    private const string Marker = "MitaVio-CSharp-Isolated-Trial-v1";
    /// <summary>
    /// Set only by ConnectBackend's initializer; once non-null it switches CreateCommand, Open and
    /// Initialize to backend behaviour.
    /// </summary>
    public string BackendPath { get; private set; }

    // Fresh backends use prefixed names that cannot conflict with legacy tables.
    // The unchanged local fixture keeps its pre-C# names for compatibility.
    public OleDbCommand CreateCommand(string sql, OleDbConnection connection, OleDbTransaction transaction = null)
    {
        // Only bracketed names are rewritten, so "SELECT * FROM [PrototypeDrafts]" becomes
        // "[CSharpDrafts]", while an unbracketed PrototypeDrafts reaches the provider unchanged.
        if (BackendPath != null)
            foreach (var names in new[] { ("PrototypeDrafts", "CSharpDrafts"), ("PrototypePosts", "CSharpPosts"),
                ("PrototypeDraftRecords", "CSharpDraftRecords"), ("InspectorActivity", "CSharpActivity") })
                sql = sql.Replace("[" + names.Item1 + "]", "[" + names.Item2 + "]", StringComparison.Ordinal);
        return new OleDbCommand(sql, connection, transaction);
    }

    // A configured Backend is mandatory for the public trial. The local
    // Prototype.accdb fixture never receives Believable operational data.
    private OleDbConnection OpenExisting(bool readOnly)
    {
        // Checked on every open, so a backend that disappears after setup fails here with a clear
        // message instead of a provider error.
        if (!File.Exists(BackendPath)) throw new FileNotFoundException(
            "The configured backend is unavailable. Reconnect it and retry. Nothing was saved locally.", BackendPath);
        var connection = new OleDbConnection(ConnectionString(BackendPath, readOnly));
        // Any failure after construction disposes the connection before rethrowing, so callers
        // only ever receive an open, marker-checked connection.
        try
        {
            connection.Open();
            // Exactly one marker row is accepted: no rows, a null value, a different string, or a
            // second row all throw.
            using (var command = new OleDbCommand("SELECT [Marker] FROM [CSharpFrontendMetadata]", connection))
            using (var reader = command.ExecuteReader())
                if (!reader.Read() || reader.IsDBNull(0) || reader.GetString(0) != Marker || reader.Read())
                    throw new InvalidOperationException(
                        "The backend has missing or incompatible C# metadata. Run Configure to check its setup before retrying.");
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// With prepare false the backend is opened read-only and only validated; with prepare true it
    /// is opened writable and missing CSharp tables, the draft index and the marker row are
    /// created. remote becomes the setup instance's SharedTrial flag.
    /// </summary>
    public static PrototypeDatabase ConnectBackend(string backend, bool remote, bool prepare = false)
    {
        backend = Path.GetFullPath(backend);
        if (!File.Exists(backend) || !Path.GetExtension(backend).Equals(".accdb", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("Choose an existing Access backend (.accdb).", backend);
        if (!remote)
        {
            // The Local frontend merely places its generated companion copy in a
            // temporary directory. Legacy inspection schemas may use RICHTEXT/OLEOBJECT
            // and are never copied into the frontend; only an empty peer file is needed.
            if (backend.StartsWith("\\\\") || new DriveInfo(Path.GetPathRoot(backend)).DriveType != DriveType.Fixed)
                throw new InvalidOperationException(
                    "The Local frontend requires a local database. Use the Remote frontend for a shared backend.");
        }
        // Built through the private constructor, so the backend may sit on a share; BackendPath is
        // assigned here and nowhere else.
        var setup = new PrototypeDatabase(Path.GetDirectoryName(backend), remote) { BackendPath = backend };
        // Uses the public constructor, which insists on a fixed local drive and creates the unique
        // temp directory.
        var empty = new PrototypeDatabase(Path.Combine(Path.GetTempPath(), "DRAVARIO-Backend-Schema-" + Guid.NewGuid().ToString("N")));
        try
        {
            // Produces a full local fixture whose legacy tables come from the embedded schema,
            // giving the reference column types read back below.
            empty.Initialize();
            using (var emptyConnection = empty.Open())
            {
                // The CSharp tables are added only to this throwaway copy so the provider reports
                // their expected types and lengths for ValidateMetadata.
                foreach (var table in MetadataDefinitions)
                    Execute(emptyConnection, "CREATE TABLE [" + table.Key + "] (" + table.Value + ")");
                // Legacy tables are checked on a separate read-only connection before anything in
                // the backend can be written.
                ValidateExistingBackend(backend, emptyConnection);
                using (var validation = new OleDbConnection(setup.ConnectionString(backend, !prepare)))
                {
                    validation.Open();
                    // In prepare mode missing tables, marker and index are tolerated, but anything
                    // already present must still match.
                    ValidateMetadata(validation, emptyConnection, prepare);
                    if (prepare)
                    {
                        // Creation happens only after the tolerant pass, so a wrongly shaped
                        // existing table aborts before any change.
                        foreach (var table in MetadataDefinitions)
                            if (!HasTable(validation, table.Key))
                                Execute(validation, "CREATE TABLE [" + table.Key + "] (" + table.Value + ")");
                        // HasDraftIndex throws if an index with this name exists in another shape,
                        // so it is never replaced.
                        if (!HasDraftIndex(validation))
                            Execute(validation, "CREATE UNIQUE INDEX [CSharpUniqueLegacyDraft] ON [CSharpDraftRecords] ([Workspace],[RecordId])");
                        // The marker is inserted only into an empty metadata table; a table
                        // already holding the correct row is left as is.
                        using (var count = new OleDbCommand("SELECT Count(*) FROM [CSharpFrontendMetadata]", validation))
                            if (Convert.ToInt32(count.ExecuteScalar()) == 0)
                                Execute(validation, "INSERT INTO [CSharpFrontendMetadata] ([Marker]) VALUES ('" + Marker + "')");
                        // Strict re-run confirms the prepared backend now passes the same checks a
                        // plain connect would.
                        ValidateMetadata(validation, emptyConnection, false);
                    }
                }
            }
        }
        finally
        {
            // Best-effort cleanup of the throwaway schema database. The pool is released first so
            // no pooled connection holds the file; a file still held open, or a locked directory,
            // is left behind rather than hiding the setup outcome or exception.
            try { OleDbConnection.ReleaseObjectPool(); File.Delete(empty.FilePath); Directory.Delete(empty.DirectoryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The finally block has already removed the temp database; this read-only open runs
        // OpenExisting's marker check once more and is disposed before setup is returned.
        using (setup.Open(true)) return setup;
    }

    /// <summary>
    /// A null schema table gives false, because null &gt; 0 is false.
    /// </summary>
    private static bool HasTable(OleDbConnection connection, string name)
    {
        using (var tables = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, name, "TABLE" }))
            return tables?.Rows.Count > 0;
    }

    /// <summary>
    /// The schema rowset has one row per indexed column; sorting by ORDINAL_POSITION lets the check
    /// require exactly Workspace then RecordId, both unique, so an index on (RecordId, Workspace)
    /// throws.
    /// </summary>
    private static bool HasDraftIndex(OleDbConnection connection)
    {
        using (var indexes = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, null))
        {
            var parts = indexes.Rows.Cast<DataRow>()
                .Where(r => string.Equals(Convert.ToString(r["TABLE_NAME"]), "CSharpDraftRecords", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Convert.ToString(r["INDEX_NAME"]), "CSharpUniqueLegacyDraft", StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => Convert.ToInt32(r["ORDINAL_POSITION"])).ToArray();
            if (parts.Length == 0) return false;
            if (parts.Length != 2 || parts.Any(r => !Convert.ToBoolean(r["UNIQUE"]))
                    || !string.Equals(Convert.ToString(parts[0]["COLUMN_NAME"]), "Workspace", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Convert.ToString(parts[1]["COLUMN_NAME"]), "RecordId", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Incompatible C# draft index. No setup changes were made.");
            return true;
        }
    }

    /// <summary>
    /// Only columns in the reference are checked, so extra backend columns are accepted. A
    /// reference TEXT(50) matches TEXT(50) or TEXT(255) but fails against TEXT(40) or an unlimited
    /// type.
    /// </summary>
    private static void ValidateMetadata(OleDbConnection connection, OleDbConnection expected, bool allowMissing)
    {
        foreach (var name in MetadataDefinitions.Keys)
        {
            // Under allowMissing a missing table is skipped entirely, including its column and key
            // checks.
            if (!HasTable(connection, name)) { if (!allowMissing) throw new InvalidOperationException("C# backend setup is incomplete. Run Configure again to finish preparing its tables."); continue; }
            using (var expectedColumns = expected.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, name, null }))
            using (var columns = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, name, null }))
            {
                foreach (DataRow column in expectedColumns.Rows)
                {
                    var actual = columns.Rows.Cast<DataRow>().SingleOrDefault(r => string.Equals(Convert.ToString(r["COLUMN_NAME"]), Convert.ToString(column["COLUMN_NAME"]), StringComparison.OrdinalIgnoreCase));
                    if (actual == null || Convert.ToInt32(actual["DATA_TYPE"]) != Convert.ToInt32(column["DATA_TYPE"])
                        || (!(column["CHARACTER_MAXIMUM_LENGTH"] is DBNull) && (actual["CHARACTER_MAXIMUM_LENGTH"] is DBNull
                            || Convert.ToInt64(actual["CHARACTER_MAXIMUM_LENGTH"]) < Convert.ToInt64(column["CHARACTER_MAXIMUM_LENGTH"]))))
                        throw new InvalidOperationException("Incompatible C# backend field: " + name + "." + column["COLUMN_NAME"] + ". No setup changes were made.");
                }
                // Extra or wrong marker rows fail in both modes; an empty table fails only in
                // strict mode.
                if (name == "CSharpFrontendMetadata")
                {
                    using (var metadata = new OleDbCommand("SELECT [Marker] FROM [CSharpFrontendMetadata]", connection))
                    using (var rows = metadata.ExecuteReader())
                    {
                        int count = 0;
                        while (rows.Read()) if (++count > 1 || rows.IsDBNull(0) || rows.GetString(0) != Marker)
                            throw new InvalidOperationException("The selected backend has incompatible C# metadata. No setup changes were made.");
                        if (!allowMissing && count != 1) throw new InvalidOperationException("C# backend setup is incomplete. Run Configure again to finish preparing its tables.");
                    }
                    continue;
                }
                // Each data table must have a single-column primary key: SessionKey for
                // CSharpActivity, SessionId for the rest.
                using (var keys = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, name }))
                {
                    string key = name == "CSharpActivity" ? "SessionKey" : "SessionId";
                    if (keys.Rows.Count != 1 || !string.Equals(Convert.ToString(keys.Rows[0]["COLUMN_NAME"]), key, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Incompatible C# primary key: " + name + ". No setup changes were made.");
                }
            }
        }
        // When the index is absent and setup may create it, existing duplicate (Workspace,
        // RecordId) pairs are refused first, because CREATE UNIQUE INDEX would fail on them.
        if (HasTable(connection, "CSharpDraftRecords") && !HasDraftIndex(connection))
        {
            if (!allowMissing) throw new InvalidOperationException("C# backend setup is incomplete. Run Configure again to finish preparing its index.");
            using (var duplicates = new OleDbCommand("SELECT [Workspace],[RecordId] FROM [CSharpDraftRecords] GROUP BY [Workspace],[RecordId] HAVING Count(*) > 1", connection))
            using (var rows = duplicates.ExecuteReader())
                if (rows.Read()) throw new InvalidOperationException("Duplicate C# draft references prevent setup. No setup changes were made.");
        }
    }

    /// <summary>
    /// Checks the fourteen legacy tables the front end reads. A table missing from the backend
    /// returns no columns, so its first reference column throws. Unlike ValidateMetadata, a backend
    /// column with no reported length passes the length check.
    /// </summary>
    private static void ValidateExistingBackend(string backend, OleDbConnection expectedConnection)
    {
        // A read-only connection does not lock .ldb/.laccdb ownership files, but
        // the Access database engine still relies on its OS sharing mode while
        // opening. Never reopen the newly chosen file exclusively during setup.
        var builder = new OleDbConnectionStringBuilder { Provider = "Microsoft.ACE.OLEDB.16.0", DataSource = backend, ["Mode"] = "Read" };
        using (var connection = new OleDbConnection(builder.ConnectionString))
        {
            connection.Open();
            foreach (var table in new[] { "Inspectors", "Plants", "Slocs", "Field service returns", "Toolkits", "Vendor returns",
                "Default_Slocs", "Special delivery numbers", "Emails", "Status", "SNEP delivery numbers", "box_inventory",
                "INSP_acc", "Production Working Orders" })
            using (var expectedColumns = expectedConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, table, null }))
            using (var columns = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, table, null }))
                foreach (DataRow column in expectedColumns.Rows)
                {
                    var actual = columns.Rows.Cast<DataRow>().SingleOrDefault(r =>
                        string.Equals((string)r["COLUMN_NAME"], (string)column["COLUMN_NAME"], StringComparison.OrdinalIgnoreCase));
                    if (actual == null || Convert.ToInt32(actual["DATA_TYPE"]) != Convert.ToInt32(column["DATA_TYPE"]))
                        throw new InvalidOperationException("Incompatible backend field: " + table + "." + column["COLUMN_NAME"]);
                    if (!(column["CHARACTER_MAXIMUM_LENGTH"] is DBNull) && !(actual["CHARACTER_MAXIMUM_LENGTH"] is DBNull)
                        && Convert.ToInt64(actual["CHARACTER_MAXIMUM_LENGTH"]) < Convert.ToInt64(column["CHARACTER_MAXIMUM_LENGTH"]))
                        throw new InvalidOperationException("Backend field is too short: " + table + "." + column["COLUMN_NAME"]);
                }
        }
    }

    public string DirectoryPath { get; }
    /// <summary>
    /// Always Prototype.accdb inside DirectoryPath, for the local fixture, the shared trial and the
    /// throwaway schema copy alike.
    /// </summary>
    public string FilePath => Path.Combine(DirectoryPath, "Prototype.accdb");
    public bool SharedTrial { get; }
    public string Provider { get; private set; } = "Microsoft.ACE.OLEDB.16.0";

    /// <summary>
    /// Skips the local-drive and reparse-point checks, so backend and shared trial directories may
    /// be on network paths; Open does its own path checks for shared trials.
    /// </summary>
    private PrototypeDatabase(string directory, bool sharedTrial)
    {
        DirectoryPath = Path.GetFullPath(directory);
        SharedTrial = sharedTrial;
    }

    /// <summary>
    /// The file name must be Prototype.accdb; Open(true) then checks existence, links and marker
    /// before the schema is checked read-only.
    /// </summary>
    public static PrototypeDatabase ConnectSharedTrial(string file)
    {
        var path = Path.GetFullPath(file);
        if (!Path.GetFileName(path).Equals("Prototype.accdb", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Select Prototype.accdb from a shared C# trial folder. An operational backend cannot be used here.");
        var database = new PrototypeDatabase(Path.GetDirectoryName(path), true);
        using (var connection = database.Open(true)) ValidateSharedTrial(connection);
        return database;
    }

    /// <summary>
    /// Local fixtures only: UNC paths and non-fixed drives are refused. The directory is created
    /// first, then it and every parent up to the root are checked for reparse points.
    /// </summary>
    public PrototypeDatabase(string directory)
    {
        DirectoryPath = Path.GetFullPath(directory);
        if (DirectoryPath.StartsWith("\\\\") || new DriveInfo(Path.GetPathRoot(DirectoryPath)).DriveType != DriveType.Fixed)
            throw new InvalidOperationException("Trial database must be in a local directory.");
        Directory.CreateDirectory(DirectoryPath);
        for (var current = new DirectoryInfo(DirectoryPath); current != null; current = current.Parent)
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Trial directory must not be a symbolic link or junction.");
    }

    /// <summary>
    /// PersistSecurityInfo is false, and Mode=Read is added only for read-only opens.
    /// </summary>
    private string ConnectionString(string path, bool readOnly = false)
    {
        var builder = new OleDbConnectionStringBuilder
        {
            Provider = Provider,
            DataSource = path,
            PersistSecurityInfo = false
        };
        if (readOnly) builder["Mode"] = "Read";
        return builder.ConnectionString;
    }

    /// <summary>
    /// Backend and shared trial instances are only verified here and never written. An existing
    /// local fixture is upgraded in place, and otherwise a new one is built.
    /// </summary>
    public void Initialize()
    {
        if (BackendPath != null)
        {
            // Already schema-verified by ConnectBackend. No local seed or silent
            // fallback is ever created for a configured operational backend.
            using (Open(true)) { }
            return;
        }
        if (SharedTrial)
        {
            using (var connection = Open(true)) ValidateSharedTrial(connection);
            return;
        }
        if (File.Exists(FilePath))
        {
            using (var connection = Open())
            {
                // Brings older local fixtures up to date by adding the draft-records table, its
                // index and the activity table when absent.
                EnsureDraftRecords(connection);
                AccessInspectionStore.EnsureActivityTable(connection);
            }
            return;
        }
        // The file is built under a unique name in the same directory and renamed only when
        // complete, so FilePath never names a half-built database.
        var temporary = Path.Combine(DirectoryPath, "initializing-" + Guid.NewGuid().ToString("N") + ".accdb");
        try
        {
            var embedded = typeof(PrototypeDatabase).Assembly;
            // Single throws unless exactly one resource name ends with Empty.accdb; CreateNew
            // fails rather than overwrite an existing file.
            using (var stream = embedded.GetManifestResourceStream(embedded.GetManifestResourceNames().Single(n => n.EndsWith("Empty.accdb"))))
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                stream.CopyTo(file);
            using (var connection = new OleDbConnection(ConnectionString(temporary)))
            {
                connection.Open();
                using (var stream = embedded.GetManifestResourceStream(
                    embedded.GetManifestResourceNames().Single(n => n.EndsWith("Schema.json", StringComparison.OrdinalIgnoreCase))))
                using (var schema = JsonDocument.Parse(stream))
                {
                    var copied = new[] { "Inspectors", "Plants", "Slocs", "Field service returns", "Toolkits", "Vendor returns",
                        "Currently_inspecting", "Default_Slocs", "Special delivery numbers", "Production Working Orders",
                        "box_inventory", "INSP_acc", "Emails", "Status", "SNEP delivery numbers" };
                    // Only schema entries whose name appears in copied are created; every other
                    // table in Schema.json is ignored.
                    foreach (var table in schema.RootElement.EnumerateArray().Where(t => copied.Contains(t.GetProperty("name").GetString())))
                    {
                        var columns = table.GetProperty("fields").EnumerateArray().Select(f =>
                        {
                            var n = f.GetProperty("name").GetString();
                            // Any field named ID becomes an autonumber primary key whatever its
                            // declared type; otherwise a type code of 10 with size 50 gives
                            // TEXT(50), and codes outside the switch abort the build.
                            string type = n == "ID" ? "COUNTER PRIMARY KEY" : f.GetProperty("type").GetInt32() switch
                            {
                                1 => "BIT", 2 => "BYTE", 3 => "SMALLINT", 4 => "INTEGER", 5 => "CURRENCY", 6 => "SINGLE", 7 => "DOUBLE", 8 => "DATETIME",
                                10 => $"TEXT({f.GetProperty("size").GetInt32()})", 12 => "LONGTEXT",
                                _ => throw new InvalidOperationException("Unsupported fixture field type: " + n)
                            };
                            // A ] inside a field name is doubled so the bracketed identifier stays
                            // intact.
                            return "[" + n.Replace("]", "]]") + "] " + type;
                        });
                        Execute(connection, "CREATE TABLE [" + table.GetProperty("name").GetString() + "] (" + string.Join(",", columns) + ")");
                    }
                }
                // These local tables carry the same columns as their CSharp definitions, which is
                // what lets CreateCommand's name rewrite target either layout.
                Execute(connection, "CREATE TABLE [PrototypeMetadata] ([Marker] TEXT(100))");
                Execute(connection, "CREATE TABLE [PrototypeDrafts] ([SessionId] TEXT(36) PRIMARY KEY, [Revision] INTEGER, [Payload] LONGTEXT, [Modified] DATETIME)");
                Execute(connection, "CREATE TABLE [PrototypePosts] ([SessionId] TEXT(36) PRIMARY KEY, [Workspace] TEXT(50), [RecordId] INTEGER, [Payload] LONGTEXT)");
                EnsureDraftRecords(connection);
                AccessInspectionStore.EnsureActivityTable(connection);
                // Seed rows give the fixture usable reference data; plant and sloc values go
                // through parameters rather than being concatenated.
                Execute(connection, "INSERT INTO [Inspectors] ([inspector_name],[username]) VALUES ('Demo Inspector','demo')");
                Execute(connection, "INSERT INTO [Inspectors] ([inspector_name],[username]) VALUES ('Demo Inspector 2','demo2')");
                foreach (var plant in new[] { "NL10", "NL05" })
                    Execute(connection, "INSERT INTO [Plants] ([plant_name],[vr_plants],[tk_plants],[maintenance_plants]) VALUES (?,?,?,?)", plant, plant, plant, plant);
                foreach (var sloc in MitaVio.Core.ReferenceCatalog.Demo.Slocs)
                    Execute(connection, "INSERT INTO [Slocs] ([sloc_name],[vr_slocs],[toolkit_slocs]) VALUES (?,?,?)", sloc, sloc, sloc);
                // The marker is written last, so an interrupted build never leaves a file that
                // Open would accept.
                Execute(connection, "INSERT INTO [PrototypeMetadata] ([Marker]) VALUES ('" + Marker + "')");
            }
            // Pooled connections are released before the move so none still holds the temporary
            // file open.
            OleDbConnection.ReleaseObjectPool();
            File.Move(temporary, FilePath);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; after a failure it is
            // deleted, the pool being released first for the same reason.
            OleDbConnection.ReleaseObjectPool();
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public OleDbConnection Open(bool readOnly = false)
    {
        // Backend instances skip the local path checks and use OpenExisting's stricter one-row
        // marker check.
        if (BackendPath != null) return OpenExisting(readOnly);
        if (!SharedTrial) AccessReferenceCatalog.ValidateFixturePath(FilePath, DirectoryPath);
        else
        {
            if (!File.Exists(FilePath)) throw new FileNotFoundException(
                "The shared trial database is unavailable. Reconnect the same share and retry. Nothing was saved locally.", FilePath);
            // Walks from the file through each parent directory to the root, rejecting any reparse
            // point on the way.
            FileSystemInfo current = new FileInfo(FilePath);
            while (current != null)
            {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Shared trial paths cannot contain symbolic links or junctions.");
                current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent;
            }
        }
        var connection = new OleDbConnection(ConnectionString(FilePath, readOnly));
        try
        {
            connection.Open();
            // ExecuteScalar reads only the first row, so a null, non-string or different marker
            // throws but extra rows go unnoticed; a missing table surfaces as a provider error.
            using (var command = new OleDbCommand("SELECT [Marker] FROM [PrototypeMetadata]", connection))
                if (!string.Equals(command.ExecuteScalar() as string, Marker, StringComparison.Ordinal))
                    throw new InvalidOperationException("This is not an isolated prototype database. No changes were made.");
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Parameters are positional "?" placeholders bound in argument order; null is sent as DBNull.
    /// </summary>
    private static void Execute(OleDbConnection connection, string sql, params object[] values)
    {
        using (var command = new OleDbCommand(sql, connection))
        {
            foreach (var value in values) command.Parameters.AddWithValue("?", value ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Requires the unique UniqueLegacyDraft index, with names compared case-sensitively. The WHERE
    /// 1=0 selects return no rows but still fail if a table is absent, so the write path is never
    /// reached on an incomplete file.
    /// </summary>
    private static void ValidateSharedTrial(OleDbConnection connection)
    {
        using (var indexes = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, null))
            if (indexes == null || !indexes.Rows.Cast<DataRow>().Any(row => Convert.ToString(row["TABLE_NAME"]) == "PrototypeDraftRecords"
                    && Convert.ToString(row["INDEX_NAME"]) == "UniqueLegacyDraft" && Convert.ToBoolean(row["UNIQUE"])))
                throw new InvalidOperationException(
                    "This shared trial database needs the current trial schema. Create a new shared trial folder with this version; the selected database was not changed.");
        // The correct shared folder may contain an older initialized trial file.
        // Reject incomplete schemas before this view can attempt to save changes.
        foreach (var table in new[] { "PrototypeDrafts", "PrototypePosts", "PrototypeDraftRecords", "InspectorActivity",
            "Field service returns", "Toolkits", "Vendor returns" })
            using (var select = new OleDbCommand("SELECT * FROM [" + table + "] WHERE 1=0", connection)) { using (select.ExecuteReader()) { } }
    }

    /// <summary>
    /// Idempotent: the table is created only when the schema query returns an empty rowset, and the
    /// index only when no index of that name exists on any table.
    /// </summary>
    private static void EnsureDraftRecords(OleDbConnection connection)
    {
        using (var table = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, "PrototypeDraftRecords", "TABLE" }))
            if (table?.Rows.Count == 0)
                Execute(connection, "CREATE TABLE [PrototypeDraftRecords] ([SessionId] TEXT(36) PRIMARY KEY,[Workspace] TEXT(50),[RecordId] INTEGER,[RowHash] TEXT(64))");
        using (var indexes = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, null))
            if (indexes == null || !indexes.Rows.Cast<DataRow>().Any(row => Convert.ToString(row["INDEX_NAME"]) == "UniqueLegacyDraft"))
                Execute(connection, "CREATE UNIQUE INDEX [UniqueLegacyDraft] ON [PrototypeDraftRecords] ([Workspace],[RecordId])");
    }

    /// <summary>
    /// DDL for the backend's CSharp tables, used both to build the reference copies in the
    /// throwaway database and to create missing tables in the backend, so editing an entry changes
    /// what is created and what is accepted together.
    /// </summary>
    private static readonly Dictionary<string, string> MetadataDefinitions =
        new Dictionary<string, string>
        {
            ["CSharpFrontendMetadata"] = "[Marker] TEXT(100)",
            ["CSharpDrafts"] = "[SessionId] TEXT(36) PRIMARY KEY,[Revision] INTEGER,[Payload] LONGTEXT,[Modified] DATETIME",
            ["CSharpPosts"] = "[SessionId] TEXT(36) PRIMARY KEY,[Workspace] TEXT(50),[RecordId] INTEGER,[Payload] LONGTEXT",
            ["CSharpDraftRecords"] = "[SessionId] TEXT(36) PRIMARY KEY,[Workspace] TEXT(50),[RecordId] INTEGER,[RowHash] TEXT(64)",
            ["CSharpActivity"] = "[SessionKey] TEXT(200) PRIMARY KEY,[Inspector] TEXT(100),[LoginName] TEXT(100),[MachineName] TEXT(100),[Activity] TEXT(40),[Workspace] TEXT(50),[Tool] TEXT(100),[StartedDate] DATETIME,[LastSeenDate] DATETIME,[Closed] BIT"
        };
}
