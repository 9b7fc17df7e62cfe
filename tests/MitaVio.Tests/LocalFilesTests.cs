/*
 * Each test gets a fresh temporary folder that is deleted on Dispose. PrinterFavorites keeps one
 * printer per workflow key. InspectionRecoveryStore saves drafts, replacing any earlier copy,
 * lists them newest first and removes them. TrialRelease reads a manifest that must match the
 * runtime and frontend, verifies every file against its SHA-256 and rejects bad paths, checksums
 * or missing files, and stages a verified release.
 */
using Microsoft.Extensions.Time.Testing;

namespace MitaVio.Tests;

public sealed class LocalFilesTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The folder is deleted recursively, so tests may leave files and subfolders behind.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void PrinterFavoritesAreKeptPerWorkflow()
    {
        var favorites = new PrinterFavorites(Path.Combine(folder, "printers"));
        // A workflow that was never saved reads as an empty string.
        Assert.Equal("", favorites.Read("MN"));
        // Workflow turns menu captions into the keys MN and PUTAWAY used by Read.
        favorites.Save(PrinterFavorites.Workflow("Print MN Report"), "Printer A");
        favorites.Save(PrinterFavorites.Workflow("Print putaway"), "Printer B");
        Assert.Equal(("Printer A", "Printer B", ""), (favorites.Read("MN"), favorites.Read("PUTAWAY"), favorites.Read("LABEL")));
        // Keys are case-sensitive, and an unknown lowercase key throws instead of returning empty.
        Assert.Throws<ArgumentException>(() => favorites.Read("mn"));
    }

    [Fact]
    public void RecoveryCopiesReplaceLoadNewestFirstAndRemove()
    {
        var store = new InspectionRecoveryStore(folder);
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero));
        var first = InspectionSessionTests.Fill(new InspectionSession("Demo Inspector", clock));
        store.Save(first.Draft());
        var second = new InspectionSession("Demo Inspector 2", clock);
        clock.Advance(TimeSpan.FromMinutes(1)); store.Save(second.Draft());
        first.Notes = "later"; clock.Advance(TimeSpan.FromMinutes(1)); store.Save(first.Draft());
        // Saving the first session again replaces its earlier copy. That copy is now the newest,
        // so it loads ahead of the second one.
        Assert.Equal(["later", ""], store.LoadAll().Select(d => d.Notes));
        Assert.Equal("SN-1", store.Load(first.SessionId)!.SerialNumber);
        store.Remove(first.SessionId);
        Assert.Null(store.Load(first.SessionId));
        // A file that deserializes to null makes LoadAll fail as a whole.
        File.WriteAllText(Path.Combine(folder, "broken.json"), "null");
        Assert.Equal("A local recovery copy could not be read.", Assert.Throws<InvalidOperationException>(store.LoadAll).Message);
        // A store folder that does not exist loads as empty.
        Assert.Empty(new InspectionRecoveryStore(Path.Combine(folder, "none")).LoadAll());
    }

    /// <summary>
    /// Gives uppercase hex, which is lowercased before it goes into the manifest.
    /// </summary>
    static string Hash(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));

    [Fact]
    public void TrialReleaseIsVerifiedBeforeItIsStaged()
    {
        var release = Directory.CreateDirectory(Path.Combine(folder, "release")).FullName;
        var files = new Dictionary<string, string>();
        foreach (var name in new[] { "MitaVio.exe", "MitaVio.dll", "lib/a.dll" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(release, name))!);
            File.WriteAllText(Path.Combine(release, name), name);
            files[name] = Hash(System.Text.Encoding.UTF8.GetBytes(name)).ToLowerInvariant();
        }
        void Write(TrialReleaseManifest manifest) => File.WriteAllText(Path.Combine(release, TrialRelease.ManifestName), System.Text.Json.JsonSerializer.Serialize(manifest));
        var manifest = new TrialReleaseManifest(TrialRelease.Product, "win-x64", DateTimeOffset.UnixEpoch, files);
        Write(manifest);
        // The Id ignores the product name, the order of files and the case of hex checksums.
        Assert.Equal(manifest.Id, (manifest with { Product = "x", Files = files.Reverse().ToDictionary(p => p.Key, p => p.Value.ToUpperInvariant()) }).Id);
        // The frontend is part of the Id, so changing it changes the Id.
        Assert.NotEqual(manifest.Id, (manifest with { Frontend = "Remote" }).Id);
        // Stage returns the path of the staged MitaVio.exe, inside a folder named from the first
        // 16 characters of the Id.
        var staged = TrialRelease.Stage(release, Path.Combine(folder, "staged"), "win-x64", "Local");
        Assert.Equal("MitaVio.exe", File.ReadAllText(staged));
        Assert.StartsWith(manifest.Id[..16], Path.GetFileName(Path.GetDirectoryName(staged)));

        // A manifest for another runtime or frontend is refused when it is read.
        Assert.StartsWith("Choose a C# trial release matching", Assert.Throws<InvalidOperationException>(() => TrialRelease.Read(release, "win-x86")).Message);
        Assert.StartsWith("Choose an update for the Remote", Assert.Throws<InvalidOperationException>(() => TrialRelease.Read(release, "win-x64", "Remote")).Message);
        File.WriteAllText(Path.Combine(release, "extra.txt"), "");
        // Verify rejects files that the manifest does not list.
        Assert.StartsWith("Release folder contains extra", Assert.Throws<InvalidOperationException>(() => TrialRelease.Verify(release, manifest)).Message);
        File.WriteAllText(Path.Combine(release, "lib/a.dll"), "changed");
        // Changing the content of a listed file breaks its checksum.
        Assert.Equal("Release file failed verification: lib/a.dll. Ask for a complete published trial folder.", Assert.Throws<InvalidOperationException>(() => TrialRelease.Verify(release, manifest)).Message);
        // Parent traversal, an empty path segment, a case-only duplicate of a listed file and a
        // trailing dot are each rejected as invalid paths.
        foreach (var key in new[] { "../a.dll", "lib//a.dll", "LIB/A.DLL", "a.dll." })
        {
            Write(manifest with { Files = new(files) { [key] = files["MitaVio.exe"] } });
            Assert.Equal("The release contains an invalid file path.", Assert.Throws<InvalidOperationException>(() => TrialRelease.Read(release, "win-x64")).Message);
        }
        Write(manifest with { Files = new(files) { ["MitaVio.dll"] = "00" } });
        Assert.Equal("The release contains an invalid file checksum.", Assert.Throws<InvalidOperationException>(() => TrialRelease.Read(release, "win-x64")).Message);
        // This manifest omits MitaVio.dll, so reading reports the release as incomplete.
        Write(manifest with { Files = new() { ["MitaVio.exe"] = files["MitaVio.exe"], ["lib/a.dll"] = files["lib/a.dll"] } });
        Assert.Equal("The trial release is incomplete.", Assert.Throws<InvalidOperationException>(() => TrialRelease.Read(release, "win-x64")).Message);
    }
}
