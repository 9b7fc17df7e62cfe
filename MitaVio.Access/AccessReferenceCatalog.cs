/*
 * Reads the app's lookup lists from a local Access .accdb file opened read-only. The constructor
 * checks the path and provider once and stores them. Read then opens a connection, and
 * ReadConnection runs one query per list plus a lookup of the current user's inspector name,
 * packing everything into a ReferenceCatalog. Values returns the first column of each row and
 * drops nulls, so each list keeps only non-null values in the query's order.
 */
using System.Data.Common;
using System.Data.OleDb;
using System.Runtime.Versioning;
using MitaVio.Core;

namespace MitaVio.Access;

[SupportedOSPlatform("windows")]
public sealed class AccessReferenceCatalog : IReferenceCatalogReader
{
    private readonly string path;
    private readonly string provider;

    public AccessReferenceCatalog(string path, string fixtureRoot, string provider = "Microsoft.ACE.OLEDB.16.0")
    {
        // The path is checked before the provider, so a bad path throws before a bad provider name
        // is reported.
        this.path = ValidateFixturePath(path, fixtureRoot);
        // Only these two provider names pass; any other value throws ArgumentException.
        if (provider is not ("Microsoft.ACE.OLEDB.16.0" or "Microsoft.ACE.OLEDB.12.0")) throw new ArgumentException("Unsupported Access provider.", nameof(provider));
        this.provider = provider;
    }

    public static string ValidateFixturePath(string path, string fixtureRoot)
    {
        var full = Path.GetFullPath(path);
        // Trailing separators are trimmed and exactly one is added back, so a root of C:\fix does
        // not accept C:\fixtures\a.accdb through a plain prefix match.
        var root = Path.GetFullPath(fixtureRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The short-circuit order rejects UNC paths before DriveInfo is built; the extension test
        // ignores case.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetExtension(full), ".accdb", StringComparison.OrdinalIgnoreCase) || full.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(full)!).DriveType != DriveType.Fixed) throw new InvalidOperationException("The trial adapter only reads .accdb fixtures in its local fixture folder.");
        if (!File.Exists(full)) throw new FileNotFoundException("Test backend not found.", full);
        FileSystemInfo? item = new FileInfo(full);
        // Walks from the file up through each parent directory to the drive root and rejects any
        // reparse point found along the way.
        while (item is not null)
        {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Fixture paths must not contain symbolic links or junctions.");
            item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent;
        }
        return full;
    }

    public ReferenceCatalog Read()
    {
        var builder = new OleDbConnectionStringBuilder { Provider = provider, DataSource = path, PersistSecurityInfo = false };
        // Mode=Read opens the database for reading only.
        builder["Mode"] = "Read";
        using var connection = new OleDbConnection(builder.ConnectionString);
        connection.Open();
        return ReadConnection(connection);
    }

    internal static ReferenceCatalog ReadConnection(OleDbConnection connection)
    {
        // OLE DB binds parameters by position, so the "@user" name has no effect; the single ?
        // takes Environment.UserName.
        using var user = new OleDbCommand("SELECT [inspector_name] FROM [Inspectors] WHERE [username]=?", connection);
        user.Parameters.AddWithValue("@user", Environment.UserName);
        // The arguments must keep the order of ReferenceCatalog's constructor; ExecuteScalar gives
        // null when no row matches and DBNull when the name is NULL, and both become an empty
        // string through "as string".
        return new ReferenceCatalog(
            Values(connection, "SELECT [inspector_name] FROM [Inspectors] ORDER BY [inspector_name]"),
            Values(connection, "SELECT [plant_name] FROM [Plants] ORDER BY [plant_name]"),
            Values(connection, "SELECT [sloc_name] FROM [Slocs] ORDER BY [sloc_name]"),
            Values(connection, "SELECT [vr_plants] FROM [Plants] ORDER BY [vr_plants]"),
            Values(connection, "SELECT [tk_plants] FROM [Plants] ORDER BY [tk_plants]"),
            Values(connection, "SELECT [maintenance_plants] FROM [Plants] ORDER BY [maintenance_plants]"),
            Values(connection, "SELECT [vr_slocs] FROM [Slocs] ORDER BY [vr_slocs]"),
            Values(connection, "SELECT [toolkit_slocs] FROM [Slocs] ORDER BY [toolkit_slocs]"),
            user.ExecuteScalar() as string ?? "");
    }

    private static IReadOnlyList<string> Values(OleDbConnection connection, string sql)
    {
        using var command = new OleDbCommand(sql, connection);
        using var reader = command.ExecuteReader();
        // Rows whose first column is NULL are skipped; GetString needs that column to be text.
        var result = new List<string>();
        while (reader.Read()) if (!reader.IsDBNull(0)) result.Add(reader.GetString(0));
        return result;
    }
}
