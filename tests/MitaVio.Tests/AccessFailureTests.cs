/*
 * Checks how AccessFailure classifies and words database failures. A save blocked by another
 * connection's open transaction counts as a temporary failure, even when wrapped in another
 * exception, and is described as busy or locked. A database file that cannot be opened is not
 * temporary and gets the shared-drive message. A plain exception keeps its own message, and engine
 * code 3260 counts as busy.
 */
using System.Data.OleDb;
using MitaVio.Access;

namespace MitaVio.Tests;

public class AccessFailureTests : AccessTests
{
    [Fact]
    public void EngineErrorsAreDescribedForTheInspector()
    {
        Exception busy;
        using (var other = Database.Open())
        using (var transaction = other.BeginTransaction())
            busy = Assert.ThrowsAny<Exception>(() => Store.SaveDraft(Inspection().Draft()));
        Assert.True(AccessFailure.IsTemporaryConnectionFailure(new InvalidOperationException("Saving failed.", busy)));
        Assert.StartsWith("The database is temporarily busy or locked", AccessFailure.Describe(busy));

        // The "none" folder is never created, so opening fails because this stub requires the
        // database file to exist.
        var missing = Assert.Throws<OleDbException>(() => new OleDbConnection("Data Source=" + Path.Combine(Folder, "none", "x.accdb")).Open());
        Assert.False(AccessFailure.IsTemporaryConnectionFailure(missing));
        Assert.StartsWith("The database could not be accessed. Check the shared-drive connection", AccessFailure.Describe(missing));
        Assert.Equal("Plain failure", AccessFailure.Describe(new IOException("Plain failure")));
        Assert.True(AccessFailure.IsBusy(3260));
    }
}
