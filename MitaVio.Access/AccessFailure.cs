/*
 * Classifies exceptions from Access OLE DB calls so callers can tell a lock or busy condition
 * apart from other failures and show a matching message. Both public methods walk the exception
 * and its inner exceptions to find the first OleDbException. They then test the provider's native
 * error numbers through IsBusy, an empty error collection and lock-related message text. Describe
 * uses these same tests to pick one of three user messages.
 */
using System.Data;
using System.Data.OleDb;

namespace MitaVio.Access;

public static class AccessFailure
{
    /// <summary>
    /// Matches a fixed set of native error numbers; every other number, including zero, gives
    /// false.
    /// </summary>
    public static bool IsBusy(int number) => number switch
    {
        3045 or 3050 or 3188 or 3218 or 3260 or 3734 => true,
        _ => false
    };

    /// <summary>
    /// False when no OleDbException is in the chain; an OleDbException whose Errors collection is
    /// empty counts as temporary here.
    /// </summary>
    public static bool IsTemporaryConnectionFailure(Exception exception) =>
        Ancestors(exception).OfType<OleDbException>().FirstOrDefault() is { } error && (error.Errors.Cast<OleDbError>().Any(e => IsBusy(e.NativeError)) || error.Errors.Count == 0 || error.Message.Contains("could not lock", StringComparison.OrdinalIgnoreCase) || error.Message.Contains("placed in a state", StringComparison.OrdinalIgnoreCase));

    public static string Describe(Exception exception)
    {
        var oleDb = Ancestors(exception).OfType<OleDbException>().FirstOrDefault();
        // With no OleDbException anywhere in the chain, the outermost message is returned
        // unchanged.
        if (oleDb is null) return exception.Message;
        if (oleDb.Errors.Cast<OleDbError>().FirstOrDefault(e => IsBusy(e.NativeError)) is not null
            || oleDb.Message.Contains("placed in a state", StringComparison.OrdinalIgnoreCase)
            || oleDb.Message.Contains("could not lock", StringComparison.OrdinalIgnoreCase))
            return "The database is temporarily busy or locked, possibly because it is open for editing on another PC.\n\nSave the backend changes and fully close Access on the PC editing it. Then return here and retry the action you were doing. Your current inputs have been retained.\n\nDo not delete the database lock file.\n\nDetails: " + oleDb.Message;
        // Reached only after the busy and lock tests fail, so lock-related message text still gets
        // the first message even when Errors is empty; ErrorCode prints as eight hex digits, e.g.
        // -2147467259 becomes 0x80004005.
        if (oleDb.Errors.Count == 0)
            return "The database could not be accessed. It may be temporarily busy or locked, or the shared drive may be unavailable.\n\nIf someone is editing the backend, ask them to save their changes and close it. Check the shared-drive connection, then retry the action you were doing. Your current inputs have been retained.\n\nDo not delete the database lock file.\n\nDetails (0x" + oleDb.ErrorCode.ToString("X8") + "): " + oleDb.Message;
        return "The database could not be accessed. Check the shared-drive connection and the details below. Once the problem is resolved, retry the action you were doing.\n\n" + oleDb.Message;
    }

    private static IEnumerable<Exception> Ancestors(Exception exception)
    {
        // Yields the given exception first, then each InnerException until null, so the outermost
        // OleDbException is the one found.
        for (var current = exception; current is not null; current = current.InnerException) yield return current;
    }
}
