/*
 * Validates, checks and copies a published trial release folder described by a JSON manifest of
 * relative paths and SHA-256 hex digests. Read parses the manifest and enforces the product,
 * runtime, frontend and path rules. Verify hashes every listed file and requires the folder to
 * hold exactly those files. Stage runs both on the source, copies into a fresh subfolder and
 * verifies the copy again. NoLinks guards each path that is read, so a missing path or a symbolic
 * link or junction anywhere up to the drive root stops the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace MitaVio.Core;
public static class TrialRelease
{
    public const string Product = "MitaVio-CSharp-Trial";
    public const string ManifestName = "trial-release.json";

    public static TrialReleaseManifest Read(string folder, string runtime, string? frontend=null)
    {
        NoLinks(Path.GetFullPath(folder));
        var manifestPath=Path.Combine(folder,ManifestName);
        NoLinks(manifestPath);
        // A manifest holding only JSON null deserializes to null and is reported here; malformed
        // JSON throws from the serializer instead.
        var manifest=JsonSerializer.Deserialize<TrialReleaseManifest>(File.ReadAllText(manifestPath))
            ?? throw new InvalidOperationException("The selected folder has no valid trial release.");
        // The runtime must be win-x86 or win-x64 and must equal the manifest's, so an x64 release
        // is refused by an x86 caller.
        if(manifest.Product!=Product || manifest.Runtime!=runtime || runtime is not ("win-x86" or "win-x64"))
            throw new InvalidOperationException($"Choose a C# trial release matching this application's architecture ({runtime}).");
        // A null frontend accepts either Local or Remote; otherwise the manifest must name the
        // same one.
        if(manifest.Frontend is not ("Local" or "Remote") || (frontend!=null && manifest.Frontend!=frontend))
            throw new InvalidOperationException($"Choose an update for the {frontend} frontend.");
        if(manifest.Frontend=="Remote" && (manifest.Files==null || !manifest.Files.ContainsKey("frontend.json")))
            throw new InvalidOperationException("The Remote release is missing its frontend profile.");
        // The file count must be 2 to 10000 inclusive, and the minimum of 2 covers the two
        // required program files.
        if(manifest.Files==null || manifest.Files.Count is < 2 or >10000 || !manifest.Files.ContainsKey("MitaVio.exe") || !manifest.Files.ContainsKey("MitaVio.dll"))
            throw new InvalidOperationException("The trial release is incomplete.");
        // The comparison ignores case, so entries such as "a.dll" and "A.dll", which would name
        // the same file on Windows, are refused as duplicates.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in manifest.Files)
        {
            // A key must be a relative, slash-separated path whose segments are non-blank, are not
            // "." or "..", and end in neither a dot nor a space. For example, "lib/../x.dll" fails
            // on "..", and "lib\\x.dll" fails on the backslash.
            if(!seen.Add(item.Key) || item.Key.Equals(ManifestName,StringComparison.OrdinalIgnoreCase) || item.Key.Split('/').Any(p=>string.IsNullOrWhiteSpace(p) || p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ')) || item.Key.IndexOfAny(['\\',':','*','?','"','<','>','|'])>=0 || Path.IsPathRooted(item.Key)) throw new InvalidOperationException("The release contains an invalid file path.");
            // 64 hex characters is the length of a SHA-256 digest in hex, and either letter case
            // passes because Verify compares ignoring case.
            if(item.Value==null || item.Value.Length!=64 || !item.Value.All(Uri.IsHexDigit)) throw new InvalidOperationException("The release contains an invalid file checksum.");
        }
        return manifest;
    }

    public static void Verify(string folder,TrialReleaseManifest manifest)
    {
        foreach(var item in manifest.Files)
        {
            // NoLinks also throws FileNotFoundException when a listed file is absent.
            var path=Path.Combine(folder,item.Key.Replace('/',Path.DirectorySeparatorChar));
            NoLinks(path);
            using var stream=File.OpenRead(path);
            // Convert.ToHexString produces uppercase, which is why the comparison below ignores
            // case.
            var actual=Convert.ToHexString(SHA256.HashData(stream));
            if(!actual.Equals(item.Value,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Release file failed verification: {item.Key}. Ask for a complete published trial folder.");
        }
        // Relative paths are normalized to forward slashes and the manifest itself is left out, so
        // a stray extra file or a missing one fails the set comparison.
        var actualSet=PayloadFiles(folder).Select(p=>Path.GetRelativePath(folder,p).Replace('\\','/')).Where(p=>!p.Equals(ManifestName,StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(!actualSet.SetEquals(manifest.Files.Keys)) throw new InvalidOperationException("Release folder contains extra or missing files. Use an untouched published trial folder.");
        if(manifest.Files.ContainsKey("frontend.json"))
        {
            using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(folder,"frontend.json")));
            // GetProperty throws if the profile has no Mode property.
            if(document.RootElement.GetProperty("Mode").GetString()!=manifest.Frontend) throw new InvalidOperationException("Release manifest and frontend profile disagree.");
        }
    }

    public static string Stage(string source,string destinationRoot,string runtime,string? frontend=null)
    {
        // The source is fully checked before anything is created under the destination.
        var manifest=Read(source,runtime,frontend);
        Verify(source,manifest);
        var root=Path.GetFullPath(destinationRoot);
        Directory.CreateDirectory(root);
        NoLinks(root);
        // The folder name joins the first 16 characters of Id with a 32-digit GUID, so each call
        // gets a new folder; an Id shorter than 16 characters throws here.
        var target=Path.Combine(root,manifest.Id[..16]+"-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(target);
        foreach(var item in manifest.Files)
        {
            var destinationPath=Path.Combine(target,item.Key.Replace('/',Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            // Overwrite is off, so any file already present at the destination makes File.Copy
            // throw.
            File.Copy(Path.Combine(source,item.Key.Replace('/',Path.DirectorySeparatorChar)),destinationPath,false);
        }
        // The manifest is re-serialized from the parsed object rather than copied, and Verify
        // ignores it because it is excluded from the payload set.
        File.WriteAllText(Path.Combine(target,ManifestName),JsonSerializer.Serialize(manifest));
        // The copy is hashed again against the same manifest before its executable path is
        // returned.
        Verify(target,manifest);
        return Path.Combine(target,"MitaVio.exe");
    }
    /// <summary>
    /// Walks from the path through each parent up to the root and checks the reparse-point
    /// attribute at every level.
    /// </summary>
    private static void NoLinks(string path){if(!File.Exists(path)&&!Directory.Exists(path))throw new FileNotFoundException("The trial release is incomplete or unavailable: "+path,path);for(FileSystemInfo? current=Directory.Exists(path)?new DirectoryInfo(path):new FileInfo(path);current!=null;current=(current as FileInfo)?.Directory??((DirectoryInfo)current).Parent)if(current.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidOperationException("Trial release paths cannot contain symbolic links or junctions.");}
    /// <summary>
    /// Recurses lazily and checks each directory before descending into it, so a linked subfolder
    /// is refused rather than followed.
    /// </summary>
    private static IEnumerable<string> PayloadFiles(string folder)
    {
        NoLinks(folder);
        foreach(var file in Directory.EnumerateFiles(folder)){NoLinks(file);yield return file;}
        foreach(var child in Directory.EnumerateDirectories(folder)){NoLinks(child);foreach(var file in PayloadFiles(child))yield return file;}
    }
}
