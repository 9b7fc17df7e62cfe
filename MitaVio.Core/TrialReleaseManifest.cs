/*
 * Describes a published release whose Id hashes only its frontend, runtime and file list, so
 * Product and PublishedUtc do not affect it.
 */
using System.Text;

namespace MitaVio.Core;

public sealed record TrialReleaseManifest(
    string Product,
    string Runtime,
    DateTimeOffset PublishedUtc,
    Dictionary<string, string> Files,
    string Frontend = "Local")
{
    /// <summary>
    /// Sorting keys ordinally and upper-casing values makes the hash independent of dictionary
    /// order and of value case.
    /// </summary>
    public string Id => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        Encoding.UTF8.GetBytes(Frontend + "\n" + Runtime + "\n" + string.Join("\n",
            Files.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value.ToUpperInvariant())))));
}
