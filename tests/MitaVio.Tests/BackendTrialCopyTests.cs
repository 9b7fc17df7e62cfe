/*
 * Tests that BackendTrialCopy.Create copies a posted backend into a new folder, reports that
 * folder, its record count and its source, and leaves a source-backend.txt file whose first line
 * is the source path. It also checks the three refusals: a folder that is already used, a source
 * file that does not exist, and a backend without a required table.
 */
using System.Data.OleDb;
using MitaVio.Access;

namespace MitaVio.Tests;

public class BackendTrialCopyTests : AccessTests
{
    [Fact]
    public void BackendCopiesIntoANewTrialFolder()
    {
        Post(Inspection());
        var copy = BackendTrialCopy.Create(Database.FilePath, Path.Combine(Folder, "copy"));
        Assert.Equal((Path.Combine(Folder, "copy"), 16, Database.FilePath), (copy.Folder, copy.Records, copy.Source));
        var store = new AccessInspectionStore(new PrototypeDatabase(copy.Folder));
        Assert.Equal("SN-1", store.History("Field service returns").Single().SerialNumber);
        Assert.Equal(2, store.ReadCatalog().Inspectors.Count);
        Assert.StartsWith(Database.FilePath + Environment.NewLine, File.ReadAllText(Path.Combine(copy.Folder, "source-backend.txt")));

        // The first copy has just filled copy.Folder, so reusing it must be refused.
        Assert.Equal("Choose a new empty folder for this test copy.", Assert.Throws<InvalidOperationException>(() => BackendTrialCopy.Create(Database.FilePath, copy.Folder)).Message);
        Assert.Throws<FileNotFoundException>(() => BackendTrialCopy.Create(Path.Combine(Folder, "none.accdb"), Path.Combine(Folder, "copy2")));
        var backend = LegacyBackend();
        // The table is dropped from a legacy backend so that the required-table check is the one
        // that fails.
        using (var connection = new OleDbConnection("Data Source=" + backend)) { connection.Open(); Execute(connection, "DROP TABLE [INSP_acc]"); }
        Assert.Equal("The backend is missing required table: INSP_acc", Assert.Throws<InvalidOperationException>(() => BackendTrialCopy.Create(backend, Path.Combine(Folder, "copy3"))).Message);
    }
}
