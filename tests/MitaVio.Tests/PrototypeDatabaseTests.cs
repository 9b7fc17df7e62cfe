/*
 * These tests cover three ways of opening the Access prototype database: a local isolated
 * prototype seeded with demo data, a configured legacy backend that must be prepared before it
 * stores drafts, and a shared trial file that must carry the current schema. Each test inherits
 * Store, Database, Folder, Execute and LegacyBackend from AccessTests. Each test first checks the
 * working path. It then changes the file through OleDb so that each refusal can be reached and its
 * exact message asserted.
 */
using System.Data.OleDb;
using MitaVio.Access;

namespace MitaVio.Tests;

public class PrototypeDatabaseTests : AccessTests
{
    [Fact]
    public void LocalPrototypeInitialisesOnceAndServesTheCatalog()
    {
        // The seeded catalog has two inspectors and two toolkit plants, and its vendor slocs equal
        // the demo slocs sorted ordinally.
        var catalog = Store.ReadCatalog();
        Assert.Equal(["Demo Inspector", "Demo Inspector 2"], catalog.Inspectors);
        Assert.Equal(["NL05", "NL10"], catalog.ToolkitPlants!);
        Assert.Equal(ReferenceCatalog.Demo.Slocs.Order(StringComparer.Ordinal), catalog.VendorSlocs!);
        // A manual FRT opened on this catalog defaults to the first seeded inspector.
        Assert.Equal("Demo Inspector", new InspectionWorkspace(catalog).OpenManualFrt().Inspector);
        Execute("INSERT INTO [Inspectors] ([inspector_name]) VALUES ('Extra')");
        // Initialize runs again after an extra inspector was inserted, and three inspectors
        // remain, so a second initialisation neither reseeds nor wipes the file.
        new PrototypeDatabase(Database.DirectoryPath).Initialize();
        Assert.Equal(3, Store.ReadCatalog().Inspectors.Count);
        // Once PrototypeMetadata is emptied, Open refuses the file, so those metadata rows are
        // what mark it as an isolated prototype.
        Execute("DELETE FROM [PrototypeMetadata]");
        Assert.Equal("This is not an isolated prototype database. No changes were made.", Assert.Throws<InvalidOperationException>(() => Database.Open()).Message);
    }

    [Fact]
    public void ConfiguredBackendIsPreparedAndThenHoldsTheDrafts()
    {
        var backend = LegacyBackend();
        // A fresh legacy backend without the C# tables is refused unless prepare is passed as
        // true.
        Assert.StartsWith("C# backend setup is incomplete.", Assert.Throws<InvalidOperationException>(() => PrototypeDatabase.ConnectBackend(backend, false)).Message);
        var configured = PrototypeDatabase.ConnectBackend(backend, false, prepare: true);
        Assert.Equal(backend, PrototypeDatabase.ConnectBackend(backend, true).BackendPath);
        var store = new AccessInspectionStore(configured);
        var session = Inspection();
        session.DraftRevision = store.SaveDraft(session.Draft());
        Assert.Equal(session.SessionId, store.LoadDrafts().Single().SessionId);
        // The scalar packs both table counts as CSharpDrafts × 10 + PrototypeDrafts, so 10 means
        // one row in CSharpDrafts and none in PrototypeDrafts.
        using (var connection = configured.Open(true))
        using (var count = new OleDbCommand("SELECT (SELECT Count(*) FROM [CSharpDrafts]) * 10 + (SELECT Count(*) FROM [PrototypeDrafts])", connection))
            Assert.Equal(10, count.ExecuteScalar());
        Assert.Equal(1, store.Post(session.Draft(), session.Checklist!.Snapshot()));

        var incompatible = LegacyBackend();
        // Dropping the single column Emails.subject is enough for the connect to fail with a
        // message that names the table and field.
        using (var connection = new OleDbConnection("Data Source=" + incompatible)) { connection.Open(); Execute(connection, "ALTER TABLE [Emails] DROP COLUMN [subject]"); }
        Assert.Equal("Incompatible backend field: Emails.subject", Assert.Throws<InvalidOperationException>(() => PrototypeDatabase.ConnectBackend(incompatible, false, true)).Message);
        // With the extension changed to .mdb, the connect fails with FileNotFoundException instead
        // of a schema message.
        Assert.Throws<FileNotFoundException>(() => PrototypeDatabase.ConnectBackend(Path.ChangeExtension(incompatible, ".mdb"), false, true));
    }

    [Fact]
    public void SharedTrialOpensOnlyACurrentPrototypeFile()
    {
        // A legacy file named Prototype.accdb opens as a shared trial and serves the two seeded
        // inspectors.
        var shared = PrototypeDatabase.ConnectSharedTrial(LegacyBackend("Prototype.accdb"));
        Assert.True(shared.SharedTrial);
        Assert.Equal(2, new AccessInspectionStore(shared).ReadCatalog().Inspectors.Count);
        // A legacy file with the default name is refused, and the message asks for
        // Prototype.accdb.
        Assert.StartsWith("Select Prototype.accdb", Assert.Throws<InvalidOperationException>(() => PrototypeDatabase.ConnectSharedTrial(LegacyBackend())).Message);
        var outdated = LegacyBackend("Prototype.accdb");
        // Dropping only the UniqueLegacyDraft index makes the file count as an outdated trial
        // schema.
        using (var connection = new OleDbConnection("Data Source=" + outdated)) { connection.Open(); Execute(connection, "DROP INDEX [UniqueLegacyDraft]"); }
        Assert.StartsWith("This shared trial database needs the current trial schema.", Assert.Throws<InvalidOperationException>(() => PrototypeDatabase.ConnectSharedTrial(outdated)).Message);
    }
}

public class AccessReferenceCatalogTests : AccessTests
{
    [Fact]
    public void FixtureCatalogReadsTheListsAndThisUsersInspector()
    {
        // The added inspector carries the current Windows user name, so Read picks "Me" as the
        // default: three inspectors (two seeded plus this one) and eleven slocs.
        Execute("INSERT INTO [Inspectors] ([inspector_name],[username]) VALUES (?,?)", "Me", Environment.UserName);
        var catalog = new AccessReferenceCatalog(Database.FilePath, Database.DirectoryPath).Read();
        Assert.Equal(("Me", 3, 11), (catalog.DefaultInspector, catalog.Inspectors.Count, catalog.Slocs.Count));
        // Passing the Jet 4.0 provider name is rejected with ArgumentException at construction.
        Assert.Throws<ArgumentException>(() => new AccessReferenceCatalog(Database.FilePath, Database.DirectoryPath, "Microsoft.Jet.OLEDB.4.0"));
        // A directory other than the database's own is refused before anything is read.
        Assert.StartsWith("The trial adapter only reads", Assert.Throws<InvalidOperationException>(() => new AccessReferenceCatalog(Database.FilePath, Path.Combine(Folder, "other"))).Message);
        // A missing database file throws FileNotFoundException in the constructor.
        Assert.Throws<FileNotFoundException>(() => new AccessReferenceCatalog(Path.Combine(Database.DirectoryPath, "none.accdb"), Database.DirectoryPath));
    }
}
