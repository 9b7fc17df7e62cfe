using System.Data.OleDb;
using MitaVio.Access;

namespace MitaVio.Tests;

/// <summary>A fresh local prototype database in a temporary folder that the test removes.</summary>
public abstract class AccessTests : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("mitavio-").FullName;
    protected readonly PrototypeDatabase Database;
    protected readonly AccessInspectionStore Store;

    protected AccessTests()
    {
        Database = new PrototypeDatabase(Path.Combine(Folder, "local"));
        Database.Initialize();
        Store = new AccessInspectionStore(Database);
    }

    public void Dispose() => Directory.Delete(Folder, true);

    protected static void Execute(OleDbConnection connection, string sql, params object[] values)
    {
        using var command = new OleDbCommand(sql, connection);
        foreach (var value in values) command.Parameters.AddWithValue("?", value);
        command.ExecuteNonQuery();
    }

    protected void Execute(string sql, params object[] values)
    {
        using var connection = Database.Open();
        Execute(connection, sql, values);
    }

    /// <summary>A manual FRT inspection as the window program opens it, with its checklist finished.</summary>
    protected InspectionSession Inspection(string serial = "SN-1")
    {
        var session = InspectionSessionTests.Fill(new InspectionWorkspace(Store.ReadCatalog()).OpenManualFrt());
        session.SerialNumber = serial;
        var checklist = FrtChecklistTests.Answer(session.OpenChecklist(), "pkg_ok", [.. FrtChecklistTests.InScope, ("trp", true), ("trp_match", true)]);
        session.CompleteChecklist(checklist.Finish());
        return session;
    }

    protected int Post(InspectionSession session) => Store.Post(session.Draft(), session.Checklist!.Snapshot());

    /// <summary>A copy of the local database in its own folder, as a legacy backend.</summary>
    protected string LegacyBackend(string name = "Backend.accdb")
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "backend-" + Guid.NewGuid().ToString("N"))).FullName, name);
        File.Copy(Database.FilePath, path);
        return path;
    }
}
