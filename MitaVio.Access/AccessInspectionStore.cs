/*
 * Stores inspection drafts, posted inspections and inspector activity in an Access database over
 * OLE DB. Each workspace table ("Field service returns", "Toolkits", "Vendor returns") is kept in
 * step with JSON payloads in PrototypeDrafts and PrototypePosts. Saving a draft bumps an
 * optimistic revision and mirrors the draft into a workspace row tagged "Draft", linked through
 * PrototypeDraftRecords by a SHA-256 hash of that row. Loading first imports draft-shaped rows
 * that were edited directly in Access. Posting validates the draft, returns the earlier record for
 * an identical repost, checks the revision, writes the final row, records the post and removes the
 * draft, all in one transaction. Toolkit drafts share PrototypeDrafts but their payload carries a
 * "TK:" prefix, which is how the two draft kinds are told apart.
 */
#pragma warning disable CA1416,CA1850
using MitaVio.Core;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MitaVio.Access;

/// <summary>
/// Implements IInspectionStore over one PrototypeDatabase. Each public method opens and disposes
/// its own connection, except that Post, PostToolkit and the draft loaders also call helpers that
/// open further connections of their own.
/// </summary>
public sealed class AccessInspectionStore : IInspectionStore
{
    /// <summary>
    /// Supplies connections, commands, the OLE DB provider and the backend path used to find the
    /// shared activity file.
    /// </summary>
    private PrototypeDatabase database;

    /// <summary>
    /// Creates InspectorActivity when the schema lookup finds no table by that name. The column
    /// widths here are the limits WriteActivityRow truncates to. If the schema table comes back
    /// null, the comparison is false and creation is attempted.
    /// </summary>
    internal static void EnsureActivityTable(OleDbConnection connection)
    {
        using var schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, [null, null, "InspectorActivity", "TABLE"]);
        if (schema?.Rows.Count > 0) return;
        using var create = new OleDbCommand("CREATE TABLE [InspectorActivity] ([SessionKey] TEXT(200) PRIMARY KEY,[Inspector] TEXT(100),[LoginName] TEXT(100),[MachineName] TEXT(100),[Activity] TEXT(40),[Workspace] TEXT(50),[Tool] TEXT(100),[StartedDate] DATETIME,[LastSeenDate] DATETIME,[Closed] BIT)", connection);
        create.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens DRAVARIOInspectorActivity.accdb from the backend's directory. It returns null when
    /// there is no backend path or the file does not exist, so callers treat the shared store as
    /// optional. The caller owns and disposes the returned connection. If Open throws, the
    /// connection is disposed before the exception is rethrown.
    /// </summary>
    private OleDbConnection? OpenSharedActivity(bool readOnly)
    {
        if (database.BackendPath is null) return null;
        var activityPath = Path.Combine(Path.GetDirectoryName(database.BackendPath!)!, "DRAVARIOInspectorActivity.accdb");
        if (!File.Exists(activityPath)) return null;
        var options = new OleDbConnectionStringBuilder { Provider = database.Provider, DataSource = activityPath, PersistSecurityInfo = false };
        // Setting Mode to Read opens the file read-only for ReadActivity, while heartbeats pass
        // false to get a writable connection.
        if (readOnly) options["Mode"] = "Read";
        var connection = new OleDbConnection(options.ConnectionString);
        try { connection.Open(); return connection; } catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Writes the heartbeat to the main database first and then, if it is present, to the shared
    /// activity file. The local write is committed and its connection disposed before the shared
    /// file is opened, so a failure in the shared write leaves the local row in place.
    /// </summary>
    public void WriteHeartbeat(InspectorHeartbeat row)
    {
        using (var connection = database.Open(false))
        {
            // The table is only created on demand when the database has no separate backend path.
            if (database.BackendPath is null)
                EnsureActivityTable(connection);
            WriteActivityRow(connection, row, false);
        }
        using var shared = OpenSharedActivity(false);
        if (shared is not null) WriteActivityRow(shared, row, true);
    }

    /// <summary>
    /// Upserts one activity row inside a transaction: it runs an UPDATE keyed by SessionKey and
    /// runs an INSERT only when that update touched no rows. Strings are cut to the
    /// InspectorActivity column widths, so a 120-character inspector name is stored as its first
    /// 100 characters.
    /// </summary>
    private void WriteActivityRow(OleDbConnection connection, InspectorHeartbeat row, bool legacy)
    {
        string Limit(string value, int length) => value.Length > length ? value[..length] : value;
        // SessionKey is placed last so that this single positional array fits both the UPDATE
        // (where it fills the trailing WHERE marker) and the INSERT column list, which is written
        // in the same order.
        var values = new (OleDbType Type, object? Value)[]
        {
                (OleDbType.VarWChar, Limit(row.Inspector, 100)), (OleDbType.VarWChar, Limit(row.LoginName, 100)), (OleDbType.VarWChar, Limit(row.MachineName, 100)),
                (OleDbType.VarWChar, Limit(row.Activity, 40)), (OleDbType.VarWChar, Limit(row.Workspace, 50)), (OleDbType.VarWChar, Limit(row.Tool, 100)),
                (OleDbType.Date, row.StartedDate), (OleDbType.Date, row.LastSeenDate), (OleDbType.Boolean, row.Closed), (OleDbType.VarWChar, Limit(row.SessionKey, 200))
        };
        using var transaction = connection.BeginTransaction();
        OleDbCommand ActivityCommand(string sql)
        {
            // Connections from the database go through Command and so through
            // database.CreateCommand. The shared connection is built in OpenSharedActivity, so its
            // commands are built directly with the same typed parameters and DBNull for nulls.
            if (!legacy) return Command(connection, transaction, sql, values);
            var command = new OleDbCommand(sql, connection, transaction);
            foreach (var (type, value) in values) command.Parameters.Add(new OleDbParameter { OleDbType = type, Value = value ?? DBNull.Value });
            return command;
        }
        using (var update = ActivityCommand("UPDATE [InspectorActivity] SET [Inspector]=?,[LoginName]=?,[MachineName]=?,[Activity]=?,[Workspace]=?,[Tool]=?,[StartedDate]=?,[LastSeenDate]=?,[Closed]=? WHERE [SessionKey]=?"))
            if (update.ExecuteNonQuery() == 0)
                using (var insert = ActivityCommand("INSERT INTO [InspectorActivity] ([Inspector],[LoginName],[MachineName],[Activity],[Workspace],[Tool],[StartedDate],[LastSeenDate],[Closed],[SessionKey]) VALUES (?,?,?,?,?,?,?,?,?,?)"))
                    insert.ExecuteNonQuery();
        // Commit covers whichever of the update or the insert ran. Without it, disposing the
        // transaction discards the write.
        transaction.Commit();
    }

    /// <summary>
    /// Merges local and shared activity rows into one row per session. Sessions are grouped by
    /// SessionKey ignoring case, and the row with the latest LastSeenDate is kept. For example,
    /// local "A1" last seen at 10:00 and shared "a1" last seen at 10:05 collapse into the shared
    /// row. The result is ordered newest first, and rows with a null LastSeenDate sort after all
    /// dated rows.
    /// </summary>
    public IReadOnlyList<InspectorHeartbeat> ReadActivity()
    {
        using var connection = database.Open(true);
        using var command = database.CreateCommand("SELECT * FROM [InspectorActivity] ORDER BY [LastSeenDate] DESC", connection);
        var localRows = ReadActivityRows(command);
        using var shared = OpenSharedActivity(true);
        if (shared is not null)
            using (var sharedCommand = new OleDbCommand("SELECT * FROM [InspectorActivity] ORDER BY [LastSeenDate] DESC", shared))
                localRows.AddRange(ReadActivityRows(sharedCommand));
        return localRows.GroupBy(r => r.SessionKey, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderByDescending(r => r.LastSeenDate).First())
            .OrderByDescending(r => r.LastSeenDate).ToArray();
    }

    /// <summary>
    /// Maps each reader row to an InspectorHeartbeat. DBNull text becomes "", any non-DateTime date
    /// becomes null, and Closed is true only when the field holds boolean true. It returns a List
    /// so ReadActivity can append the shared rows to it.
    /// </summary>
    private static List<InspectorHeartbeat> ReadActivityRows(OleDbCommand command)
    {
        using var reader = command.ExecuteReader();
        string Text(string key) => reader[key] is DBNull ? "" : Convert.ToString(reader[key]) ?? "";
        DateTime? Date(string key) => reader[key] is DateTime value ? value : null;
        var result = new List<InspectorHeartbeat>();
        while (reader.Read()) result.Add(new InspectorHeartbeat(Text("SessionKey"), Text("Inspector"), Text("LoginName"), Text("MachineName"), Text("Activity"), Text("Workspace"), Text("Tool"), Date("StartedDate"), Date("LastSeenDate"), reader["Closed"] is bool closed && closed));
        return result;
    }

    /// <summary>
    /// Collects inspection records whose end time lies in the half-open range [start, endExclusive)
    /// across all three workspaces. Tables are appended in the fixed order below and no overall
    /// sort is applied. When start equals endExclusive nothing matches.
    /// </summary>
    public IReadOnlyList<InspectionRecord> DashboardHistory(DateTime start, DateTime endExclusive, bool details = false)
    {
        if (start > endExclusive) throw new ArgumentException("Invalid dashboard range.");
        using var connection = database.Open(true);
        var result = new List<InspectionRecord>();
        foreach (var table in new[] { "Field service returns", "Toolkits", "Vendor returns" })
        {
            var receiving = table == "Toolkits" ? "receiving_plant" : "plant";
            // With details off, only summary columns are read, and literal blanks or zeros stand
            // in for every other column ReadHistoryRow accesses by name. This is needed because
            // reader[key] fails for a column absent from the result. maintenance_plant is added
            // only for Toolkits because ReadHistoryRow reads it only there. The zero placeholders
            // come back as delivery "0" and a time of 0.
            var projection = details ? "*" : $"[ID],[inspector],[start],[end],[12NC],[sloc],0 AS [delivery_number],'' AS [serial_number],'' AS [{receiving}],'' AS [notes],'' AS [checklist_store],'' AS [tag],0 AS [total_time]" + (table == "Toolkits" ? ",'' AS [maintenance_plant]" : "");
            void AddRows(string condition, (OleDbType Type, object? Value)[] parameters)
            {
                using var command = Command(connection, null, $"SELECT {projection} FROM [{table}] WHERE {condition}", parameters);
                using var reader = command.ExecuteReader();
                while (reader.Read()) result.Add(ReadHistoryRow(reader, table));
            }
            // Outside Toolkits the end column is compared as a date directly in SQL.
            if (table != "Toolkits")
                AddRows("[end]>=? AND [end]<?", [(OleDbType.Date, start), (OleDbType.Date, endExclusive)]);
            else
            {
                // Toolkits keeps start and end as text, possibly several ';'-separated stamps, so
                // the range cannot be tested in SQL. Every non-null end is parsed through
                // LookupDate, its last stamp is compared in memory, and the matching IDs are kept.
                var identifiers = new List<int>();
                using (var dates = database.CreateCommand("SELECT [ID],[end] FROM [Toolkits] WHERE [end] IS NOT NULL", connection))
                using (var reader = dates.ExecuteReader())
                    while (reader.Read())
                        if (LookupDate(reader["end"]) is { } ended && ended >= start && ended < endExclusive) identifiers.Add(Convert.ToInt32(reader["ID"]));
                // Matching IDs are fetched in batches of at most 200 IN parameters per query. For
                // example, 450 IDs run as three queries of 200, 200 and 50.
                foreach (var part in identifiers.Chunk(200))
                    AddRows($"[ID] IN ({string.Join(",", part.Select(_ => "?"))})", part.Select(id => (OleDbType.Integer, (object?)id)).ToArray());
            }
        }
        return result;
    }

    /// <summary>
    /// Works out the two flags InspectionNotifications.ForPosted needs for the draft.
    /// </summary>
    public IReadOnlyList<InspectionMailTemplate> PostNotifications(InspectionDraft inspection)
    {
        using var connection = database.Open(true);
        var specialDelivery = false;
        // The delivery must parse as a long and is compared as a double against the stored number.
        // A non-numeric delivery simply leaves the flag false.
        if (long.TryParse(inspection.DeliveryNumber, out var delivery))
        {
            using var special = Command(connection, null,
                "SELECT COUNT(*) FROM [Special delivery numbers] WHERE [delivery_number]=?",
                (OleDbType.Double, (double)delivery));
            specialDelivery = Convert.ToInt32(special.ExecuteScalar()) > 0;
        }
        var specialSloc = false;
        // The default-SLOC flag applies only to field service returns booked to CR01, compared
        // ignoring case, and only when Default_Slocs has a row for the material and plant.
        if (inspection.Workspace == "Field service returns" &&
            inspection.Sloc.Equals("CR01", StringComparison.OrdinalIgnoreCase))
        {
            using var defaultSloc = Command(connection, null,
                "SELECT COUNT(*) FROM [Default_Slocs] WHERE [twelvenc]=? AND [plant]=?",
                (OleDbType.VarWChar, inspection.Material),
                (OleDbType.VarWChar, inspection.Plant));
            specialSloc = Convert.ToInt32(defaultSloc.ExecuteScalar()) > 0;
        }
        return InspectionNotifications.ForPosted(inspection, specialDelivery, specialSloc);
    }

    /// <summary>
    /// Returns the mail templates of one type, ordered by ID. An empty list comes back when the
    /// schema lookup finds no Emails table. Null columns become "", and the five columns are passed
    /// to InspectionMailTemplate positionally in the selected order.
    /// </summary>
    public IReadOnlyList<InspectionMailTemplate> EmailTemplates(int kind)
    {
        using var connection = database.Open(true);
        using var schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, [null, null, "Emails", "TABLE"]);
        if (schema?.Rows.Count == 0) return Array.Empty<InspectionMailTemplate>();
        using var command = Command(connection, null,
            "SELECT [to],[cc],[subject],[body],[replacements] FROM [Emails] WHERE [emailtype]=? ORDER BY [ID]",
            (OleDbType.Integer, kind));
        using var reader = command.ExecuteReader();
        string Text(int index) => reader.IsDBNull(index) ? "" : Convert.ToString(reader[index]) ?? "";
        var result = new List<InspectionMailTemplate>();
        while (reader.Read())
            result.Add(new InspectionMailTemplate(Text(0), Text(1), Text(2), Text(3), Text(4)));
        return result;
    }

    public AccessInspectionStore(PrototypeDatabase database)
    {
        this.database = database;
    }

    /// <summary>
    /// Reads the reference catalog on a read-only connection that is disposed as soon as the
    /// catalog is built.
    /// </summary>
    public ReferenceCatalog ReadCatalog()
    {
        using var connection = database.Open(true);
        return AccessReferenceCatalog.ReadConnection(connection);
    }

    /// <summary>
    /// Accepts only the three workspace names and returns them unchanged. Callers splice the result
    /// into bracketed SQL table names, so this check is what limits those names to these three
    /// tables.
    /// </summary>
    private static string Table(string workspace) => workspace is "Field service returns" or "Toolkits" or "Vendor returns"
        ? workspace
        : throw new ArgumentException("Unknown inspection workspace.");

    /// <summary>
    /// Builds a command whose parameters bind positionally to the ? markers, so the tuples must be
    /// given in the same order the markers appear in the SQL. Null values are sent as DBNull.Value.
    /// A null transaction is used for read-only queries.
    /// </summary>
    private OleDbCommand Command(OleDbConnection connection, OleDbTransaction? transaction, string sql, params (OleDbType Type, object? Value)[] parameters)
    {
        var command = database.CreateCommand(sql, connection, transaction);
        foreach (var (type, value) in parameters)
            command.Parameters.Add(new OleDbParameter { OleDbType = type, Value = value ?? DBNull.Value });
        return command;
    }

    /// <summary>
    /// Saves a draft with optimistic concurrency. Revision 0 inserts a new row at revision 1.
    /// Otherwise the row is updated only where the stored revision still equals the draft's, and
    /// the revision is bumped by one. For example, a draft at revision 3 writes revision 4 only if
    /// the stored value is still 3. If another window already wrote 4, no row is affected and the
    /// save throws. The caller must keep the returned revision for its next save or post.
    /// </summary>
    public int SaveDraft(InspectionDraft draft)
    {
        using var connection = database.Open(false);
        using var transaction = connection.BeginTransaction();
        var saved = draft with { Revision = draft.Revision + 1, DraftKind = "Draft" };
        var json = JsonSerializer.Serialize(saved);
        using var command = draft.Revision == 0
            ? Command(connection, transaction, "INSERT INTO [PrototypeDrafts] ([SessionId],[Revision],[Payload],[Modified]) VALUES (?,?,?,?)",
                (OleDbType.VarWChar, draft.SessionId.ToString()), (OleDbType.Integer, 1), (OleDbType.LongVarWChar, json), (OleDbType.Date, DateTime.Now))
            : Command(connection, transaction, "UPDATE [PrototypeDrafts] SET [Revision]=?,[Payload]=?,[Modified]=? WHERE [SessionId]=? AND [Revision]=?",
                (OleDbType.Integer, saved.Revision), (OleDbType.LongVarWChar, json), (OleDbType.Date, DateTime.Now), (OleDbType.VarWChar, draft.SessionId.ToString()), (OleDbType.Integer, draft.Revision));
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("This draft changed in another window. Reload it before saving again; your current inputs have been retained.");
        // The draft's workspace row is written in the same transaction, so the JSON draft and the
        // Access row either both change or neither does.
        WriteLegacyDraft(connection, transaction, draft);
        transaction.Commit();
        return saved.Revision;
    }

    /// <summary>
    /// Imports every legacy draft row first, so rows edited directly in Access appear, and then
    /// returns all non-toolkit payloads, newest first. Payloads starting with "TK:" are skipped
    /// because LoadToolkitDrafts handles them. A payload that deserializes to null throws.
    /// </summary>
    public IReadOnlyList<InspectionDraft> LoadDrafts()
    {
        ImportLegacyDrafts();
        using var connection = database.Open(true);
        using var command = database.CreateCommand("SELECT [Payload] FROM [PrototypeDrafts] ORDER BY [Modified] DESC", connection);
        using var reader = command.ExecuteReader();
        var result = new List<InspectionDraft>();
        while (reader.Read()) { var payload = reader.GetString(0); if (!payload.StartsWith("TK:", StringComparison.Ordinal)) result.Add(JsonSerializer.Deserialize<InspectionDraft>(payload) ?? throw new InvalidOperationException("Invalid stored draft.")); }
        return result;
    }

    /// <summary>
    /// Returns null when the session has no draft or its payload is a toolkit draft.
    /// </summary>
    public InspectionDraft? ReloadDraft(Guid sessionId)
    {
        var payload = ReloadDraftPayload(sessionId);
        return payload is not null && !payload.StartsWith("TK:", StringComparison.Ordinal) ? JsonSerializer.Deserialize<InspectionDraft>(payload) : null;
    }

    /// <summary>
    /// Strips the three-character "TK:" prefix before deserializing. It returns null for a missing
    /// or non-toolkit payload.
    /// </summary>
    public ToolkitDraft? ReloadToolkitDraft(Guid sessionId)
    {
        var payload = ReloadDraftPayload(sessionId);
        return payload?.StartsWith("TK:", StringComparison.Ordinal) == true ? JsonSerializer.Deserialize<ToolkitDraft>(payload[3..]) : null;
    }

    /// <summary>
    /// Imports only this session's linked legacy row first, so an edit made in Access is refreshed
    /// before the payload is read. ExecuteScalar gives null when there is no row.
    /// </summary>
    private string? ReloadDraftPayload(Guid sessionId)
    {
        ImportLegacyDrafts(sessionId);
        using var connection = database.Open(true);
        using var command = database.CreateCommand("SELECT [Payload] FROM [PrototypeDrafts] WHERE [SessionId]=?", connection);
        command.Parameters.Add("@session", OleDbType.VarWChar).Value = sessionId.ToString();
        return command.ExecuteScalar() as string;
    }

    public int Post(InspectionDraft draft, string snapshot)
    {
        // CapturedAt is cleared so that the same draft posted twice at different capture times
        // serializes identically for the repost comparison below.
        var payload = JsonSerializer.Serialize(draft with { CapturedAt = null });
        var table = Table(draft.Workspace);
        // A booking applies only to vendor returns tagged calibration_documents at SLOC 0008, or
        // tagged "Ticket …" at SLOC TICKET. In that case the workflow tag itself becomes the
        // record's tag.
        var booking = draft.Workspace == "Vendor returns"
            && ((draft.WorkflowTag == "calibration_documents" && draft.Sloc == "0008")
                || (draft.WorkflowTag.StartsWith("Ticket ", StringComparison.Ordinal) && draft.Sloc == "TICKET"))
            ? draft.WorkflowTag
            : "";
        // Any other non-empty workflow tag does not fit those booking combinations and is
        // rejected.
        if (draft.WorkflowTag.Length > 0 && booking.Length == 0) throw new InvalidOperationException("The booking state does not match this inspection.");
        if (draft.Workspace == "Vendor returns" && booking.Length == 0)
        {
            // The decoded result is discarded. Only the call and the exact string match with the
            // draft's stored vendor snapshot are relied on.
            _ = VendorSnapshot.Decode(snapshot);
            if (snapshot != draft.VendorSnapshot) throw new InvalidOperationException("Vendor checklist does not match this inspection.");
        }
        // SAP data is considered only for field service returns, and a source-booking rule error
        // stops the post with that rule's message.
        var sap = draft.Workspace == "Field service returns" ? draft.Sap : null;
        if (sap is not null && FrtSourceBookingRules.Error(sap.SourceBooking) is string sourceError)
            throw new InvalidOperationException(sourceError);
        // An automatic route means a field service return whose draft already carries a default
        // SLOC.
        var hasAutomaticRoute = draft.Workspace == "Field service returns" && draft.DefaultSloc is not null;
        // With neither SAP data nor a manual reticle, the route is rebuilt from the catalog. If
        // that route still needs the reticle MN answer, posting is refused.
        if (hasAutomaticRoute && draft.Sap is null && draft.ManualReticle is null)
        {
            var fallbackRoute = FrtDefaultRoute.FromCatalog(draft.Material, draft.Plant,
                DefaultSloc(draft.Material, draft.Plant));
            if (fallbackRoute?.AskValidMn == true)
                throw new InvalidOperationException("Complete the reticle MN and date questions before posting.");
        }
        // The automatic path also requires that the draft SLOC equals its default SLOC and that
        // resolving the route now still lands on that same SLOC.
        if (hasAutomaticRoute)
        {
            // The automatic path deliberately has no legacy answers or result.
            // Any stale checklist text or result would be written to the audit
            // trail even though the routing question set could not produce it.
            if (draft.DefaultSloc != draft.Sloc ||
                FrtDefaultRoute.Resolve(draft.Material, draft.Plant,
                    DefaultSloc(draft.Material, draft.Plant), draft.Sap, draft.ManualReticle)?.Sloc != draft.DefaultSloc ||
                snapshot.Length != 0 || draft.Result is not null || draft.Answers.Count > 0)
                throw new InvalidOperationException("The default SLOC configuration changed or no longer matches this tool and plant. Review the destination before posting.");
        }
        // Checklist posts need a result and a SLOC. They also need a snapshot unless a booking tag
        // replaces it.
        if (!hasAutomaticRoute &&
            (draft.Result is null || draft.Sloc.Length == 0 ||
             (booking.Length == 0 && snapshot.Length == 0)))
            throw new InvalidOperationException("Complete the checklist before posting.");
        if (!hasAutomaticRoute && draft.Workspace == "Field service returns" && !FrtChecklist.ValidSnapshot(snapshot))
            throw new InvalidOperationException("Invalid inspection snapshot.");
        // For field service returns, the session is rebuilt from the draft. On the checklist path,
        // the rebuilt checklist must reproduce exactly the snapshot and result being posted. The
        // SLOC must also exist in Slocs, which IsValidSloc checks on a separate read connection.
        if (draft.Workspace == "Field service returns")
        {
            var restored = InspectionSession.Restore(draft);
            if (restored.RequiresSapRetrieval)
                throw new InvalidOperationException("The tool identity has changed. Scan the tool again to retrieve its SAP information.");
            if (!hasAutomaticRoute &&
                (restored.Checklist is null || restored.Checklist.Snapshot() != snapshot || restored.Checklist.Finish() != draft.Result))
                throw new InvalidOperationException("The checklist result does not match this inspection. Complete the checklist again before posting.");
            if (!IsValidSloc(draft.Sloc)) throw new InvalidOperationException("Sloc is not valid.");
        }

        using var connection = database.Open(false);
        using var transaction = connection.BeginTransaction();
        // A session that was already posted is not written again. When the stored payload, with
        // CapturedAt cleared, equals this one, the earlier record ID is returned. Different
        // content throws. This check runs before the revision check, so an identical repost
        // succeeds even after its draft row was deleted.
        using (var existing = Command(connection, transaction, "SELECT [RecordId],[Payload] FROM [PrototypePosts] WHERE [SessionId]=?", (OleDbType.VarWChar, draft.SessionId.ToString())))
        using (var reader = existing.ExecuteReader())
            if (reader.Read())
                return JsonSerializer.Serialize(JsonSerializer.Deserialize<InspectionDraft>(reader.GetString(1))! with { CapturedAt = null }) == payload
                    ? reader.GetInt32(0)
                    : throw new InvalidOperationException("This inspection has already been posted with different content. Review the saved record before continuing.");
        // Having no draft row is accepted only for a never-saved draft (revision 0). Otherwise the
        // stored revision must equal the draft's. For example, a draft at revision 2 against a
        // stored revision of 3 throws.
        using (var currentRevision = Command(connection, transaction, "SELECT [Revision] FROM [PrototypeDrafts] WHERE [SessionId]=?", (OleDbType.VarWChar, draft.SessionId.ToString())))
        {
            var current = currentRevision.ExecuteScalar();
            if ((current is null && draft.Revision != 0) || (current is not null && Convert.ToInt32(current) != draft.Revision))
                throw new InvalidOperationException("The saved draft changed. Reload it before posting; current inputs have been retained.");
        }
        var ended = DateTime.Now;
        var started = draft.Started.LocalDateTime;
        // The elapsed minutes come from InspectionTiming and take into account the minutes carried
        // from earlier runs (PreviousMinutes).
        var timing = InspectionTiming.Minutes(draft.Started, ended, draft.PreviousMinutes);
        var toolkit = table == "Toolkits";

        // The field list and the value list below are matched by position, so both must change
        // together. Toolkits stores start, end and total_time as text with the dd/MM/yyyy HH:mm:ss
        // stamp. The other tables use date and integer types.
        var legacyFields = "[inspector],[start],[delivery_number],[serial_number],[12NC]," +
                           (toolkit ? "[receiving_plant]" : "[plant]") + ",[sloc],[end],[total_time],[checklist_store],[notes],[tag]";
        // int.Parse throws for a delivery that is not an invariant integer, and the transaction is
        // then disposed uncommitted. The tag is the booking when there is one, otherwise
        // "Draft_solved" for a draft that was ever saved (revision above 0), otherwise "". Passing
        // false drops the draft link, so a linked draft row is updated into the final record
        // rather than duplicated.
        var recordId = WriteLegacyRecord(connection, transaction, table, draft.SessionId, legacyFields,
            [(OleDbType.VarWChar, draft.Inspector),
             (toolkit ? OleDbType.LongVarWChar : OleDbType.Date, toolkit ? started.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) : (object)started),
             (OleDbType.Integer, int.Parse(draft.DeliveryNumber, CultureInfo.InvariantCulture)), (OleDbType.VarWChar, draft.SerialNumber),
             (OleDbType.VarWChar, draft.Material.ToUpperInvariant()), (OleDbType.VarWChar, draft.Plant.ToUpperInvariant()), (OleDbType.VarWChar, draft.Sloc.ToUpperInvariant()),
             (toolkit ? OleDbType.LongVarWChar : OleDbType.Date, toolkit ? ended.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) : (object)ended),
             (toolkit ? OleDbType.VarWChar : OleDbType.Integer, toolkit ? timing.ToString(CultureInfo.InvariantCulture) : (object)timing),
             (OleDbType.VarWChar, snapshot), (OleDbType.VarWChar, draft.Notes),
             (OleDbType.VarWChar, booking.Length > 0 ? booking : draft.Revision > 0 ? "Draft_solved" : "")], false);
        // The stored payload is what the repost comparison above reads back for this session.
        using var post = Command(connection, transaction,
            "INSERT INTO [PrototypePosts] ([SessionId],[Workspace],[RecordId],[Payload]) VALUES (?,?,?,?)",
            (OleDbType.VarWChar, draft.SessionId.ToString()), (OleDbType.VarWChar, table), (OleDbType.Integer, recordId), (OleDbType.LongVarWChar, payload));
        post.ExecuteNonQuery();
        // The draft row is removed with the post, so the session no longer appears in LoadDrafts.
        using (var deleteDraft = Command(connection, transaction, "DELETE FROM [PrototypeDrafts] WHERE [SessionId]=?", (OleDbType.VarWChar, draft.SessionId.ToString())))
            deleteDraft.ExecuteNonQuery();
        transaction.Commit();
        return recordId;
    }

    /// <summary>
    /// Returns every record of one workspace, highest ID first.
    /// </summary>
    public IReadOnlyList<InspectionRecord> History(string workspace)
    {
        var table = Table(workspace);
        using var connection = database.Open(true);
        using var command = database.CreateCommand($"SELECT * FROM [{table}] ORDER BY [ID] DESC", connection);
        using var reader = command.ExecuteReader();
        var result = new List<InspectionRecord>();
        while (reader.Read()) result.Add(ReadHistoryRow(reader, table));
        return result;
    }

    /// <summary>
    /// Maps a workspace row to an InspectionRecord. Every column read here must be present in the
    /// reader, which is why DashboardHistory projects blank placeholders.
    /// </summary>
    static InspectionRecord ReadHistoryRow(OleDbDataReader reader, string table)
    {
        string Text(string key) => reader[key] is DBNull ? "" : Convert.ToString(reader[key], CultureInfo.InvariantCulture) ?? "";
        DateTime? Date(string key)
        {
            // A text value may hold several ';'-separated stamps, and only the last one is parsed,
            // trimmed, against the four listed formats. So "A;B" yields the parse of B, and an
            // unparsable value yields null.
            if (reader[key] is DateTime date) return date;
            var parts = Text(key).Split(';');
            return DateTime.TryParseExact(parts[^1].Trim(), ["dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss", "dd/MM/yyyy HH:mm", "yyyy-MM-dd HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;
        }
        var identifier = Convert.ToInt32(reader["ID"]);
        var inspector = Text("inspector");
        // A missing or unparsable start becomes DateTime.MinValue, while a missing end stays null.
        // A total_time that is not an integer becomes null.
        var started = Date("start") ?? DateTime.MinValue;
        var ended = Date("end");
        var delivery = Text("delivery_number");
        var material = Text("12NC");
        var serial = Text("serial_number");
        var plant = Text(table == "Toolkits" ? "receiving_plant" : "plant");
        var sloc = Text("sloc");
        var notes = Text("notes");
        var snapshot = Text("checklist_store");
        var tag = Text("tag");
        var time = int.TryParse(Text("total_time"), out var parsed) ? parsed : (int?)null;
        return new InspectionRecord(identifier, table, inspector, started, ended, delivery, material, serial, plant, sloc, notes, snapshot, tag, time,
            table == "Toolkits" ? Text("maintenance_plant") : "");
    }

    /// <summary>
    /// Returns null without querying when the material or plant is empty. When several
    /// Default_Slocs rows match, the last one read wins. An empty or null SLOC is reported as null.
    /// </summary>
    public string? DefaultSloc(string material, string plant)
    {
        if (material.Length == 0 || plant.Length == 0) return null;
        using var connection = database.Open(true);
        using var command = Command(connection, null, "SELECT [sloc] FROM [Default_Slocs] WHERE [twelvenc]=? AND [plant]=?", (OleDbType.VarWChar, material), (OleDbType.VarWChar, plant));
        using var reader = command.ExecuteReader();
        string? value = null;
        while (reader.Read()) value = reader.IsDBNull(0) ? null : Convert.ToString(reader[0]);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public IReadOnlyList<string> DeliveryInspectors(string delivery, string currentInspector)
        => DeliveryInspectors("Field service returns", delivery, currentInspector);

    public IReadOnlyList<string> DeliveryInspectors(string workspace, string delivery, string currentInspector)
    {
        // The workspace is spliced into the SQL as a table name, so it is checked against the
        // three names here.
        if (workspace is not ("Field service returns" or "Toolkits" or "Vendor returns"))
            throw new ArgumentException("Unknown inspection workspace.", nameof(workspace));
        // A delivery that does not parse as a double cannot match the numeric column, so an empty
        // list is returned.
        if (!double.TryParse(delivery, out var parsed)) return [];
        using var connection = database.Open(true);
        using var command = Command(connection, null,
            $"SELECT DISTINCT [inspector] FROM [{workspace}] WHERE [delivery_number]=?",
            (OleDbType.Double, parsed));
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read())
        {
            var value = reader.IsDBNull(0) ? "" : Convert.ToString(reader[0]) ?? "";
            // Blank names, the current inspector and repeats are skipped, all compared ignoring
            // case, and the first spelling met is the one kept.
            if (!string.IsNullOrWhiteSpace(value) &&
                !value.Equals(currentInspector, StringComparison.OrdinalIgnoreCase) &&
                !result.Contains(value, StringComparer.OrdinalIgnoreCase))
                result.Add(value);
        }
        return result;
    }

    public string? SpecialSloc(string delivery, string plant)
    {
        // Only plants NL10 and NL05, in any case, map to a target column, and every other plant
        // returns null. The column name therefore always comes from this fixed switch before being
        // spliced into the SQL.
        string? column = plant.ToUpperInvariant() switch { "NL10" => "to_sloc_NL10", "NL05" => "to_sloc_NL05", _ => null };
        if (column is null || !double.TryParse(delivery, out var parsed)) return null;
        using var connection = database.Open(true);
        using var command = Command(connection, null, $"SELECT [{column}] FROM [Special delivery numbers] WHERE [delivery_number]=?", (OleDbType.Double, parsed));
        // The result is null when no row matches or when the column holds something other than a
        // string, such as DBNull.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Returns false for a non-numeric delivery and otherwise reports whether any special-delivery
    /// row has that number.
    /// </summary>
    public bool IsSpecialDelivery(string delivery)
    {
        if (!double.TryParse(delivery, out var parsed)) return false;
        using var connection = database.Open(true);
        using var command = Command(connection, null, "SELECT COUNT(*) FROM [Special delivery numbers] WHERE [delivery_number]=?", (OleDbType.Double, parsed));
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Used by Post. It reports whether Slocs has a row whose sloc_name equals the given SLOC.
    /// </summary>
    private bool IsValidSloc(string sloc)
    {
        using var connection = database.Open(true);
        using var command = Command(connection, null, "SELECT TOP 1 [sloc_name] FROM [Slocs] WHERE [sloc_name]=?", (OleDbType.VarWChar, sloc));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// DBNull inspectors are returned as "", so the list can contain an empty entry.
    /// </summary>
    public IReadOnlyList<string> LookupInspectors(string workspace)
    {
        using var connection = database.Open(true);
        using var command = database.CreateCommand($"SELECT DISTINCT [inspector] FROM [{Table(workspace)}] ORDER BY [inspector]", connection);
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read()) result.Add(reader.IsDBNull(0) ? "" : Convert.ToString(reader[0])!);
        return result;
    }

    /// <summary>
    /// Turns a stored end or start value into a date. DateTime values pass through. Text is split
    /// on ';' and only its trimmed last stamp is parsed with the same four formats ReadHistoryRow
    /// uses. Null, empty or unparsable input gives null.
    /// </summary>
    static DateTime? LookupDate(object? value)
    {
        if (value is DateTime date) return date;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Split(';')[^1].Trim();
        return DateTime.TryParseExact(text, ["dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss", "dd/MM/yyyy HH:mm", "yyyy-MM-dd HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Returns the matching record IDs of one workspace in the requested order, for later paging
    /// through LookupRows.
    /// </summary>
    public IReadOnlyList<int> LookupIds(string workspace, InspectionLookupFilter filter, string sort = "Id", bool descending = true)
    {
        var table = Table(workspace);
        // The sort name maps to a column through this fixed switch, so only these column names
        // ever reach the SQL. MaintenancePlant is accepted only for Toolkits, and any other
        // unknown name throws.
        var column = sort switch
        {
            "Id" => "ID",
            "Inspector" => "inspector",
            "Started" => "start",
            "Ended" => "end",
            "DeliveryNumber" => "delivery_number",
            "SerialNumber" => "serial_number",
            "Material" => "12NC",
            "Plant" => table == "Toolkits" ? "receiving_plant" : "plant",
            "MaintenancePlant" when table == "Toolkits" => "maintenance_plant",
            "Sloc" => "sloc",
            "Minutes" => "total_time",
            "Snapshot" => "checklist_store",
            "Notes" => "notes",
            "Tag" => "tag",
            _ => throw new ArgumentException("Unknown lookup sort.")
        };
        // Filter clauses and their parameters are appended together so they stay positionally
        // aligned.
        var clauses = new List<string>();
        var parameters = new List<(OleDbType Type, object Value)>();
        void Equal(string column, string value)
        {
            // Empty filter values add no clause, so an empty filter matches every row.
            if (value.Length == 0) return;
            clauses.Add($"[{column}]=?");
            parameters.Add((OleDbType.VarWChar, value));
        }
        Equal("inspector", filter.Inspector);
        Equal("serial_number", filter.Serial);
        Equal("12NC", filter.Material);
        if (filter.Delivery.Length > 0)
        {
            // A delivery filter that is not a whole number in int range can never match the
            // integer column, so no IDs are returned without running a query.
            if (!long.TryParse(filter.Delivery, out var delivery) ||
                delivery < int.MinValue || delivery > int.MaxValue) return [];
            clauses.Add("[delivery_number]=?");
            parameters.Add((OleDbType.Integer, (int)delivery));
        }
        var toolkit = table == "Toolkits";
        // Outside Toolkits the date range is applied in SQL, with both ends inclusive.
        if (!toolkit)
        {
            if (filter.From is not null) { clauses.Add("[end]>=?"); parameters.Add((OleDbType.Date, filter.From.Value)); }
            if (filter.To is not null) { clauses.Add("[end]<=?"); parameters.Add((OleDbType.Date, filter.To.Value)); }
        }
        // Timers are legacy formatted audit values, so sort their parsed value
        // in memory rather than lexically in Access.
        var requiresMemorySort = sort is "Started" or "Ended" or "Minutes" || sort == "Notes";
        // Toolkit date filtering happens in memory, so [end] is added to the projection for it.
        var projectedTiming = toolkit && (filter.From is not null || filter.To is not null);
        // SortValue holds the raw sort column only when the sort is done in memory.
        var projection = "[ID]" + (projectedTiming ? ",[end]" : "") +
            (requiresMemorySort ? $",[{column}] AS [SortValue]" : "");
        using var connection = database.Open(true);
        // For SQL sorting, ID DESC is added as a tie-breaker unless ID is already the sort column.
        // For in-memory sorting, rows arrive in ID DESC order, and the stable LINQ sort keeps that
        // order among equal values.
        var sql = $"SELECT {projection} FROM [{table}]" +
            (clauses.Count > 0 ? " WHERE " + string.Join(" AND ", clauses) : "") +
            (requiresMemorySort ? " ORDER BY [ID] DESC" : $" ORDER BY [{column}] {(descending ? "DESC" : "ASC")}" + (column == "ID" ? "" : ",[ID] DESC"));
        using var command = Command(connection, null, sql, [.. parameters]);
        using var reader = command.ExecuteReader();
        var rows = new List<(int Id, IComparable? Value)>();
        while (reader.Read())
        {
            // Toolkit rows whose last end stamp is missing or unparsable are dropped whenever a
            // date filter is set. Both bounds are inclusive, matching the SQL path.
            if (toolkit && (filter.From is not null || filter.To is not null))
            {
                var ended = LookupDate(reader["end"]);
                if (ended is null) continue;
                if (filter.From is not null && ended < filter.From) continue;
                if (filter.To is not null && ended > filter.To) continue;
            }
            IComparable? value = null;
            if (requiresMemorySort)
            {
                var raw = reader["SortValue"];
                // Started and Ended sort by parsed date and Minutes by parsed integer; an
                // unparsable value becomes null. Notes sorts by its text. Null values sort first
                // ascending and last descending.
                value = sort is "Started" or "Ended" ? LookupDate(raw)
                    : sort == "Minutes" ? int.TryParse(Convert.ToString(raw), out var minutes) ? minutes : null
                    : Convert.ToString(raw);
            }
            rows.Add((Convert.ToInt32(reader["ID"]), value));
        }
        var ordered = requiresMemorySort
            ? (descending ? rows.OrderByDescending(r => r.Value) : rows.OrderBy(r => r.Value))
            : rows.AsEnumerable();
        return ordered.Select(r => r.Id).ToArray();
    }

    /// <summary>
    /// Loads the rows for one page of IDs, at most 200 per call, and returns them in the order of
    /// the given IDs. IDs with no row are omitted: for [7, 3, 9] with record 3 gone, the result is
    /// the rows for 7 and 9.
    /// </summary>
    public IReadOnlyList<InspectionRecord> LookupRows(string workspace, IReadOnlyList<int> ids)
    {
        if (ids.Count == 0) return [];
        if (ids.Count > 200) throw new ArgumentOutOfRangeException(nameof(ids), "Lookup batches are limited to 200 records.");
        var table = Table(workspace);
        using var connection = database.Open(true);
        using var command = Command(connection, null, $"SELECT * FROM [{table}] WHERE [ID] IN ({string.Join(",", ids.Select(_ => "?"))})",
            ids.Select(id => (OleDbType.Integer, (object)id)).ToArray());
        using var reader = command.ExecuteReader();
        var rows = new Dictionary<int, InspectionRecord>();
        while (reader.Read()) { var row = ReadHistoryRow(reader, table); rows[row.Id] = row; }
        return ids.Where(rows.ContainsKey).Select(id => rows[id]).ToArray();
    }

    /// <summary>
    /// Same optimistic revision scheme as SaveDraft. The payload carries a "TK:" prefix so the two
    /// draft loaders can tell the kinds apart. The toolkit's workspace row is written in the same
    /// transaction before committing.
    /// </summary>
    public int SaveToolkitDraft(ToolkitDraft draft)
    {
        using var connection = database.Open(false);
        using var transaction = connection.BeginTransaction();
        var saved = draft with { Revision = draft.Revision + 1 };
        var json = JsonSerializer.Serialize(saved);
        using var command = draft.Revision == 0
            ? Command(connection, transaction, "INSERT INTO [PrototypeDrafts] ([SessionId],[Revision],[Payload],[Modified]) VALUES (?,?,?,?)",
                (OleDbType.VarWChar, draft.SessionId.ToString()), (OleDbType.Integer, 1), (OleDbType.LongVarWChar, "TK:" + json), (OleDbType.Date, DateTime.Now))
            : Command(connection, transaction, "UPDATE [PrototypeDrafts] SET [Revision]=?,[Payload]=?,[Modified]=? WHERE [SessionId]=? AND [Revision]=?",
                (OleDbType.Integer, saved.Revision), (OleDbType.LongVarWChar, "TK:" + json), (OleDbType.Date, DateTime.Now), (OleDbType.VarWChar, draft.SessionId.ToString()), (OleDbType.Integer, draft.Revision));
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("The toolkit draft changed. Reload it before saving; inputs retained.");
        WriteLegacyToolkitDraft(connection, transaction, draft); transaction.Commit(); return saved.Revision;
    }
    /// <summary>
    /// Imports legacy drafts first and returns only the toolkit payloads, with their prefix
    /// stripped, newest first.
    /// </summary>
    public IReadOnlyList<ToolkitDraft> LoadToolkitDrafts()
    {
        ImportLegacyDrafts(); using var connection = database.Open(true); using var command = database.CreateCommand("SELECT [Payload] FROM [PrototypeDrafts] ORDER BY [Modified] DESC", connection);
        using var reader = command.ExecuteReader(); var result = new List<ToolkitDraft>();
        while (reader.Read()) { var value = reader.GetString(0); if (value.StartsWith("TK:", StringComparison.Ordinal)) result.Add(JsonSerializer.Deserialize<ToolkitDraft>(value[3..])!); }
        return result;
    }

    /// <summary>
    /// Posts a toolkit inspection. It first validates the restored inspection against the Toolkits
    /// catalog and throws every issue found as one newline-joined message. It then follows the same
    /// repost and revision checks as Post inside one transaction.
    /// </summary>
    public int PostToolkit(ToolkitDraft draft)
    {
        var restored = ToolkitInspection.Restore(draft);
        var issues = restored.Validate(ReadCatalog().ForWorkspace("Toolkits"), true).ToArray();
        if (issues.Length > 0) throw new InvalidOperationException(string.Join("\n", issues));
        var snapshot = draft.Checklist.PostingSnapshot();
        var payload = JsonSerializer.Serialize(draft with { CapturedAt = null });
        using var connection = database.Open(false); using var transaction = connection.BeginTransaction();
        using (var existing = Command(connection, transaction, "SELECT [RecordId],[Payload] FROM [PrototypePosts] WHERE [SessionId]=?", (OleDbType.VarWChar, draft.SessionId.ToString())))
        using (var reader = existing.ExecuteReader()) if (reader.Read())
                return JsonSerializer.Serialize(JsonSerializer.Deserialize<ToolkitDraft>(reader.GetString(1))! with { CapturedAt = null }) == payload ? reader.GetInt32(0) : throw new InvalidOperationException("This toolkit inspection was already posted with different content.");
        using (var current = Command(connection, transaction, "SELECT [Revision] FROM [PrototypeDrafts] WHERE [SessionId]=?", (OleDbType.VarWChar, draft.SessionId.ToString()))) { var value = current.ExecuteScalar(); if ((value is null && draft.Revision != 0) || (value is not null && Convert.ToInt32(value) != draft.Revision)) throw new InvalidOperationException("Toolkit draft changed; reload before posting."); }
        var ended = DateTime.Now;
        var time = InspectionTiming.Minutes(draft.Started, ended, draft.PreviousMinutes);
        // The time history must be read before WriteLegacyRecord, because that call deletes the
        // draft link the history is found through. Passing true always appends this run as a new
        // start/end pair.
        var timeHistory = ToolkitTimeHistory(connection, transaction, draft.SessionId, draft.Started.LocalDateTime, ended, true);
        var recordId = WriteLegacyRecord(connection, transaction, "Toolkits", draft.SessionId,
            "[inspector],[start],[end],[delivery_number],[12NC],[serial_number],[receiving_plant],[maintenance_plant],[sloc],[notes],[checklist_store],[total_time],[tag]",
            [(OleDbType.VarWChar, draft.Inspector), (OleDbType.LongVarWChar, timeHistory.Start), (OleDbType.LongVarWChar, timeHistory.End),
            (OleDbType.Integer, int.Parse(draft.DeliveryNumber, CultureInfo.InvariantCulture)), (OleDbType.VarWChar, draft.Material.ToUpperInvariant()), (OleDbType.VarWChar, draft.SerialNumber),
            (OleDbType.VarWChar, draft.ReceivingPlant), (OleDbType.VarWChar, draft.MaintenancePlant), (OleDbType.VarWChar, draft.Sloc),
            (OleDbType.VarWChar, draft.Notes), (OleDbType.LongVarWChar, snapshot), (OleDbType.VarWChar, time.ToString(CultureInfo.InvariantCulture)), (OleDbType.VarWChar, draft.Revision > 0 ? "Draft_solved" : "")], false);
        using (var post = Command(connection, transaction, "INSERT INTO [PrototypePosts] ([SessionId],[Workspace],[RecordId],[Payload]) VALUES (?,?,?,?)",
            (OleDbType.VarWChar, draft.SessionId.ToString()), (OleDbType.VarWChar, "Toolkits"), (OleDbType.Integer, recordId), (OleDbType.LongVarWChar, payload))) post.ExecuteNonQuery();
        using (var deleteDraft = Command(connection, transaction, "DELETE FROM [PrototypeDrafts] WHERE [SessionId]=?", (OleDbType.VarWChar, draft.SessionId.ToString()))) deleteDraft.ExecuteNonQuery();
        transaction.Commit(); return recordId;
    }

    /// <summary>
    /// One column of a workspace row as read by ReadLegacyRow. A list of these is serialized for
    /// RowHash, so the column order, values and value types all determine the hash.
    /// </summary>
    private sealed record LegacyCell(string Name, object? Value);

    /// <summary>
    /// Syncs draft-shaped workspace rows into PrototypeDrafts, either for every session or only for
    /// the selected one. The first pass drops links whose row no longer looks like a draft. The
    /// second pass creates or refreshes a JSON draft for each draft-shaped row. Everything runs in
    /// one write transaction.
    /// </summary>
    private void ImportLegacyDrafts(Guid? selectedSession = null)
    {
        using var connection = database.Open(false); using var transaction = connection.BeginTransaction();
        var links = new List<(string Session, string Workspace, int RecordId)>();
        using (var command = database.CreateCommand("SELECT [SessionId],[Workspace],[RecordId] FROM [PrototypeDraftRecords]" + (selectedSession is null ? "" : " WHERE [SessionId]=?"), connection, transaction))
        {
            if (selectedSession is not null) command.Parameters.Add("@session", OleDbType.VarWChar).Value = selectedSession.Value.ToString();
            using var reader = command.ExecuteReader();
            while (reader.Read()) links.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2)));
        }
        foreach (var link in links)
        {
            using (var command = Command(connection, transaction, "SELECT [tag],[sloc] FROM [" + Table(link.Workspace) + "] WHERE [ID]=?", (OleDbType.Integer, link.RecordId)))
            {
                // A link whose row is gone, or whose tag and SLOC no longer match a draft shape,
                // has both its draft and its link deleted. This is how rows posted or changed
                // inside Access drop out of the draft lists.
                var currentDraft = false;
                using (var reader = command.ExecuteReader())
                        if (reader.Read())
                        {
                            var tag = Convert.ToString(reader[0]) ?? "";
                            var sloc = Convert.ToString(reader[1]) ?? "";
                            // These conditions match the SQL filter used in the second pass. `sloc
                            // is "D008" or "0008"` is a single pattern on sloc, so the Draft case
                            // needs tag "Draft" with either SLOC.
                            currentDraft = tag == "Draft" && sloc is "D008" or "0008" ||
                                (tag == "calibration_documents" && sloc == "0008") ||
                                (tag.StartsWith("Ticket ", StringComparison.Ordinal) &&
                                    sloc is "0008" or "TICKET");
                        }
                if (currentDraft) continue;
                using (var delete = Command(connection, transaction, "DELETE FROM [PrototypeDrafts] WHERE [SessionId]=?", (OleDbType.VarWChar, link.Session))) delete.ExecuteNonQuery();
                using (var delete = Command(connection, transaction, "DELETE FROM [PrototypeDraftRecords] WHERE [SessionId]=?", (OleDbType.VarWChar, link.Session))) delete.ExecuteNonQuery();
            }
        }
        foreach (var table in new[] { "Field service returns", "Toolkits", "Vendor returns" })
        {
            var draftIds = new List<int>();
            var tableLinks = links.Where(link => link.Workspace == table).ToArray();
            // When one session is selected, only tables and IDs linked to it are scanned, so a
            // reload does not import unrelated rows.
            if (selectedSession is not null && tableLinks.Length == 0) continue;
            var sessionFilter = selectedSession is null ? ""
                : " AND [ID] IN (" + string.Join(",", tableLinks
                    .Select(link => link.RecordId.ToString(CultureInfo.InvariantCulture))) + ")";
            using (var command = database.CreateCommand("SELECT [ID] FROM [" + table + "] WHERE (([tag]='Draft' AND [sloc] IN ('D008','0008')) OR ([tag]='calibration_documents' AND [sloc]='0008') OR ([tag] LIKE 'Ticket %' AND [sloc] IN ('0008','TICKET')))" + sessionFilter, connection, transaction))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) draftIds.Add(reader.GetInt32(0));
            foreach (var id in draftIds)
            {
                var row = ReadLegacyRow(connection, transaction, table, id);
                string Text(string key) => Convert.ToString(row.Single(c => c.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Value, CultureInfo.InvariantCulture) ?? "";
                // By default the row becomes a new session at revision 1.
                var hash = RowHash(row); var session = Guid.NewGuid(); var revision = 1; var reused = false;
                using (var record = Command(connection, transaction,
                    "SELECT r.[SessionId],r.[RowHash],d.[Revision] FROM [PrototypeDraftRecords] AS r " +
                    "INNER JOIN [PrototypeDrafts] AS d ON r.[SessionId]=d.[SessionId] " +
                    "WHERE r.[Workspace]=? AND r.[RecordId]=?", (OleDbType.VarWChar, table), (OleDbType.Integer, id)))
                using (var reader = record.ExecuteReader())
                    if (reader.Read())
                    {
                        // A linked draft whose stored row hash still matches is left untouched. A
                        // changed row keeps its session and gets the next revision.
                        if (reader.GetString(1) == hash) continue;
                        session = Guid.Parse(reader.GetString(0)); revision = reader.GetInt32(2) + 1; reused = true;
                    }
                // A text start is parsed from its last ';' stamp with two formats, and the current
                // time is used when parsing fails. Negative previous minutes are clamped to 0.
                var start = row.Single(c => c.Name == "start").Value;
                DateTimeOffset started;
                if (start is DateTime date) started = new DateTimeOffset(date);
                else
                {
                    var parts = Text("start").Split(';');
                    started = DateTime.TryParseExact(parts[^1], ["dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? new DateTimeOffset(parsed) : DateTimeOffset.Now;
                }
                var previous = int.TryParse(Text("total_time"), out var value) ? Math.Max(0, value) : 0;
                string payload;
                // The toolkit checklist is restored only from a store starting with "0x0;", and a
                // restore that throws InvalidOperationException leaves an empty checklist. Both
                // draft kinds start with an empty SLOC, and the non-toolkit draft carries the
                // row's tag.
                if (table == "Toolkits") { var checklist = new ToolkitChecklist(); if (Text("checklist_store").StartsWith("0x0;", StringComparison.Ordinal)) try { checklist = ToolkitChecklist.Restore(Text("checklist_store")); } catch (InvalidOperationException) { } payload = "TK:" + JsonSerializer.Serialize(new ToolkitDraft(session, Text("inspector"), started, Text("delivery_number"), Text("12NC"), Text("serial_number"), Text("receiving_plant"), Text("maintenance_plant"), "", Text("notes"), checklist, revision, previous, started)); }
                else payload = JsonSerializer.Serialize(new InspectionDraft(session, table, Text("inspector"), started, Text("delivery_number"), Text("12NC"), Text("serial_number"), Text("plant"), "", Text("notes"), Array.Empty<AnswerStep>(), null, revision, "", null, "", null, previous, started, "", Text("tag"), null, null));
                // A refreshed draft updates both its payload and its stored row hash, so the next
                // import sees the row as unchanged.
                if (reused)
                {
                    using (var update = Command(connection, transaction, "UPDATE [PrototypeDrafts] SET [Revision]=?,[Payload]=?,[Modified]=? WHERE [SessionId]=?", (OleDbType.Integer, revision), (OleDbType.LongVarWChar, payload), (OleDbType.Date, DateTime.Now), (OleDbType.VarWChar, session.ToString()))) update.ExecuteNonQuery();
                    using (var update = Command(connection, transaction, "UPDATE [PrototypeDraftRecords] SET [RowHash]=? WHERE [SessionId]=?", (OleDbType.VarWChar, hash), (OleDbType.VarWChar, session.ToString()))) update.ExecuteNonQuery();
                    continue;
                }
                using (var draft = Command(connection, transaction, "INSERT INTO [PrototypeDrafts] ([SessionId],[Revision],[Payload],[Modified]) VALUES (?,?,?,?)",
                    (OleDbType.VarWChar, session.ToString()), (OleDbType.Integer, revision), (OleDbType.LongVarWChar, payload), (OleDbType.Date, DateTime.Now))) draft.ExecuteNonQuery();
                using (var link = Command(connection, transaction, "INSERT INTO [PrototypeDraftRecords] ([SessionId],[Workspace],[RecordId],[RowHash]) VALUES (?,?,?,?)",
                    (OleDbType.VarWChar, session.ToString()), (OleDbType.VarWChar, table), (OleDbType.Integer, id), (OleDbType.VarWChar, hash))) link.ExecuteNonQuery();
            }
        }
        transaction.Commit();
    }

    /// <summary>
    /// Reads one full row as name/value cells in reader column order, with DBNull becoming null. A
    /// missing row throws with a message meant for the user.
    /// </summary>
    List<LegacyCell> ReadLegacyRow(OleDbConnection connection, OleDbTransaction? transaction, string table, int id)
    {
        using var command = Command(connection, transaction, "SELECT * FROM [" + Table(table) + "] WHERE [ID]=?", (OleDbType.Integer, id));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("The saved draft no longer exists. Your inputs have been retained.");
        return Enumerable.Range(0, reader.FieldCount).Select(i => new LegacyCell(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i))).ToList();
    }
    /// <summary>
    /// Hex-encoded SHA-256 over the JSON of the cells. Any change to a column value, its type or
    /// the column order produces a different hash.
    /// </summary>
    static string RowHash(List<LegacyCell> row) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row)));

    /// <summary>
    /// Writes a workspace record for a session and returns its ID. A session already linked to a
    /// row updates that row; otherwise a new row is inserted. Afterwards the link is removed, and
    /// it is re-created only when keepDraftLink is true. The fields string and the values array
    /// must have the same count and order.
    /// </summary>
    int WriteLegacyRecord(OleDbConnection connection, OleDbTransaction? transaction, string table, Guid sessionId, string fields, (OleDbType Type, object? Value)[] values, bool keepDraftLink)
    {
        table = Table(table); int? existing = null; var existingHash = "";
        using (var schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, [null, null, table, null]))
        {
            // Empty strings going to nullable columns are stored as NULL. For example, empty notes
            // become NULL when notes allows nulls, but stay "" when it does not.
            var nullable = schema!.Rows.Cast<DataRow>().Where(r => Convert.ToBoolean(r["IS_NULLABLE"], CultureInfo.InvariantCulture)).Select(r => Convert.ToString(r["COLUMN_NAME"], CultureInfo.InvariantCulture)!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var names = fields.Split(',').Select(f => f.Trim().Trim('[', ']')).ToArray();
            values = values.Select((value, index) => value.Value is string text && text.Length == 0 && nullable.Contains(names[index])
                ? (value.Type, (object?)null) : value).ToArray();
        }
        using (var link = Command(connection, transaction, "SELECT [Workspace],[RecordId],[RowHash] FROM [PrototypeDraftRecords] WHERE [SessionId]=?", (OleDbType.VarWChar, sessionId.ToString())))
        using (var reader = link.ExecuteReader())
            if (reader.Read()) { if (reader.GetString(0) != table) throw new InvalidOperationException("Draft workspace mismatch."); existing = reader.GetInt32(1); existingHash = reader.GetString(2); }
        if (existing is not null)
        {
            // The row is re-read and hashed against the hash saved at the last write, so any edit
            // made since then, in Access or in another window, is reported instead of overwritten.
            var existingRow = ReadLegacyRow(connection, transaction, table, existing.Value);
            // A section signature is not sufficient to prove that an APP draft
            // workspace was untouched; comparing the entire source row catches
            // changes such as sloc without allowing blind last-save-wins.
            if (RowHash(existingRow) != existingHash) throw new InvalidOperationException("This draft record changed in Access or another window. Reload it before saving; your inputs have been retained.");
            var updatedValues = values.ToList();
            var clauses = new List<string>();
            // The UPDATE also requires every column to still hold the value just read, so it
            // affects exactly one row only if nothing changed between the read and the write.
            // Strings are compared with StrComp in binary mode so that a change of case also
            // counts. Null columns use IS NULL. Names escape ']' as ']]'.
            foreach (var cell in existingRow)
            {
                var name = "[" + cell.Name.Replace("]", "]]") + "]";
                if (cell.Value is null) clauses.Add(name + " IS NULL");
                else
                {
                    clauses.Add(cell.Value is string ? "StrComp(" + name + ",?,0)=0" : name + "=?");
                    // These WHERE parameters are appended after the SET values, matching the order
                    // of the ? markers in the statement. Strings over 255 characters use the long
                    // text type, and unmatched numeric types are sent as double.
                    updatedValues.Add(cell.Value switch { string s => (s.Length > 255 ? OleDbType.LongVarWChar : OleDbType.VarWChar, cell.Value), DateTime => (OleDbType.Date, cell.Value), bool => (OleDbType.Boolean, cell.Value), int => (OleDbType.Integer, cell.Value), short => (OleDbType.SmallInt, cell.Value), _ => (OleDbType.Double, cell.Value) });
                }
            }
            using var update = Command(connection, transaction, "UPDATE [" + table + "] SET " + string.Join(",", fields.Split(',').Select(f => f + "=?")) + " WHERE " + string.Join(" AND ", clauses), updatedValues.ToArray());
            if (update.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The draft changed while saving. Reload it before retrying; current inputs have been retained.");
        }
        else
        {
            using (var insert = Command(connection, transaction, $"INSERT INTO [{table}] ({fields}) VALUES (" + string.Join(",", values.Select(_ => "?")) + ")", values))
            {
                insert.ExecuteNonQuery();
                // @@IDENTITY is read on the same connection and transaction right after the insert
                // to obtain the new row's ID.
                using var scope = database.CreateCommand("SELECT @@IDENTITY", connection, transaction);
                existing = Convert.ToInt32(scope.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
        using (var clear = Command(connection, transaction, "DELETE FROM [PrototypeDraftRecords] WHERE [SessionId]=?", (OleDbType.VarWChar, sessionId.ToString()))) clear.ExecuteNonQuery();
        // The hash is taken from a fresh read of the stored row, so it reflects whatever Access
        // actually stored, such as NULLs in place of empty strings.
        if (keepDraftLink)
            using (var link = Command(connection, transaction, "INSERT INTO [PrototypeDraftRecords] ([SessionId],[Workspace],[RecordId],[RowHash]) VALUES (?,?,?,?)",
                (OleDbType.VarWChar, sessionId.ToString()), (OleDbType.VarWChar, table), (OleDbType.Integer, existing.Value), (OleDbType.VarWChar, RowHash(ReadLegacyRow(connection, transaction, table, existing.Value))))) link.ExecuteNonQuery();
        return existing.Value;
    }

    /// <summary>
    /// Mirrors an inspection draft into its workspace row. The SLOC placeholder is 0008 for vendor
    /// returns and D008 otherwise, and the tag is "Draft". Both fit the draft shapes
    /// ImportLegacyDrafts looks for, so the row is still treated as a draft. The end time is the
    /// capture time, or now when the draft has none.
    /// </summary>
    void WriteLegacyDraft(OleDbConnection connection, OleDbTransaction transaction, InspectionDraft draft)
    {
        var ended = draft.CapturedAt ?? DateTimeOffset.Now;
        // Vendor returns keep their stored snapshot. Other workspaces rebuild the checklist
        // snapshot from the restored session, or use "" when there is no checklist.
        var snapshot = draft.Workspace == "Vendor returns"
            ? draft.VendorSnapshot
            : InspectionSession.Restore(draft).Checklist?.Snapshot() ?? "";
        WriteLegacyRecord(connection, transaction, draft.Workspace, draft.SessionId, "[inspector],[start],[delivery_number],[12NC],[serial_number],[plant],[sloc],[end],[total_time],[notes],[tag],[checklist_store]",
            [(OleDbType.VarWChar, draft.Inspector), (OleDbType.Date, draft.Started.LocalDateTime), (OleDbType.Integer, DeliveryForDraft(draft.DeliveryNumber)),
            (OleDbType.VarWChar, draft.Material), (OleDbType.VarWChar, draft.SerialNumber),
            (OleDbType.VarWChar, draft.Plant), (OleDbType.VarWChar, draft.Workspace == "Vendor returns" ? "0008" : "D008"),
            (OleDbType.Date, ended.LocalDateTime), (OleDbType.Integer, InspectionTiming.Minutes(draft.Started, ended, draft.PreviousMinutes)),
            (OleDbType.VarWChar, draft.Notes), (OleDbType.VarWChar, "Draft"), (OleDbType.VarWChar, snapshot)], true);
    }

    /// <summary>
    /// Converts a draft's delivery text for the integer column. Blank text becomes DBNull. Text
    /// such as " 42 " parses to 42 because NumberStyles.Integer allows surrounding spaces. Anything
    /// that is not a 32-bit integer throws with a message meant for the user.
    /// </summary>
    static object DeliveryForDraft(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DBNull.Value;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            throw new InvalidOperationException("Delivery Number cannot be stored in the backend's numeric field. Correct it before saving.");
        return parsed;
    }

    (string Start, string End) ToolkitTimeHistory(OleDbConnection connection, OleDbTransaction? transaction, Guid sessionId, DateTime started, DateTime ended, bool posting)
    {
        // Builds the toolkit start and end text, in which each work run adds one dd/MM/yyyy
        // HH:mm:ss stamp, separated by ';'. With no linked row, the result is just this run's two
        // stamps.
        string Stamp(DateTime value) => value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        var runStart = Stamp(started); var runEnd = Stamp(ended);
        using var linked = Command(connection, transaction, "SELECT [RecordId] FROM [PrototypeDraftRecords] WHERE [SessionId]=?",
            (OleDbType.VarWChar, sessionId.ToString()));
        var rowIdentity = linked.ExecuteScalar();
        if (rowIdentity is null) return (runStart, runEnd);
        var row = ReadLegacyRow(connection, transaction, "Toolkits", Convert.ToInt32(rowIdentity));
        var previousStart = Convert.ToString(row.Single(c => c.Name == "start").Value, CultureInfo.InvariantCulture) ?? "";
        var previousEnd = Convert.ToString(row.Single(c => c.Name == "end").Value, CultureInfo.InvariantCulture) ?? "";
        // Re-saving the same run, where the last stored start equals this run's start, replaces
        // only the last end stamp. For example, start "S1" with end "E1" becomes ("S1", "E2").
        if (!posting && previousStart.Split(';')[^1] == runStart)
        {
            var lastEnd = previousEnd.LastIndexOf(';');
            return (previousStart, lastEnd >= 0 ? previousEnd[..(lastEnd + 1)] + runEnd : runEnd);
        }
        // A new run, or any post, appends a pair. For example, ("S1", "E1") plus a run S2 to E3
        // becomes ("S1;S2", "E1;E3").
        return (previousStart.Length > 0 ? previousStart + ";" + runStart : runStart,
            previousEnd.Length > 0 ? previousEnd + ";" + runEnd : runEnd);
    }

    /// <summary>
    /// Mirrors a toolkit draft into its Toolkits row with SLOC D008 and tag "Draft", which keeps it
    /// recognizable to ImportLegacyDrafts. The start and end columns take the appended time
    /// history, and total_time is stored as text.
    /// </summary>
    void WriteLegacyToolkitDraft(OleDbConnection connection, OleDbTransaction transaction, ToolkitDraft draft)
    {
        var ended = draft.CapturedAt ?? DateTimeOffset.Now;
        var timeHistory = ToolkitTimeHistory(connection, transaction, draft.SessionId,
            draft.Started.LocalDateTime, ended.LocalDateTime, false);
        WriteLegacyRecord(connection, transaction, "Toolkits", draft.SessionId,
            "[inspector],[start],[end],[delivery_number],[12NC],[serial_number],[receiving_plant],[maintenance_plant],[sloc],[notes],[checklist_store],[total_time],[tag]",
            [(OleDbType.VarWChar, draft.Inspector), (OleDbType.LongVarWChar, timeHistory.Start), (OleDbType.LongVarWChar, timeHistory.End),
            (OleDbType.Integer, DeliveryForDraft(draft.DeliveryNumber)),
            (OleDbType.VarWChar, draft.Material), (OleDbType.VarWChar, draft.SerialNumber), (OleDbType.VarWChar, draft.ReceivingPlant),
            (OleDbType.VarWChar, draft.MaintenancePlant), (OleDbType.VarWChar, "D008"), (OleDbType.VarWChar, draft.Notes), (OleDbType.LongVarWChar, draft.Checklist.PostingSnapshot()),
            (OleDbType.VarWChar, InspectionTiming.Minutes(draft.Started, ended, draft.PreviousMinutes).ToString(CultureInfo.InvariantCulture)), (OleDbType.VarWChar, "Draft")], true);
    }
}
