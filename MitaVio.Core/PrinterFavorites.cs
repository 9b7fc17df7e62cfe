/*
 * Keeps one favorite printer name per print workflow, each as a JSON string file in the given
 * folder.
 */
using System.Text.Json;
namespace MitaVio.Core;
/// <summary>Atomic per-workflow printer favorites.</summary>
public sealed class PrinterFavorites(string folder) {
  /// <summary>
  /// Any job name not listed here falls back to PUTAWAY.
  /// </summary>
  public static string Workflow(string job) => job is "Print Labels" ? "LABEL" : job is "Print TRP" ? "TRP" : job is "Print MN Report" ? "MN" : "PUTAWAY";
  /// <summary>
  /// Any other workflow code throws ArgumentException.
  /// </summary>
  private string PathFor(string workflow) => workflow is "LABEL" or "TRP" or "MN" or "PUTAWAY" ? Path.Combine(folder, workflow + ".json") : throw new ArgumentException("Unknown print workflow.");
  /// <summary>
  /// A missing file or a JSON null reads as an empty string.
  /// </summary>
  public string Read(string workflow) { var path = PathFor(workflow); return File.Exists(path) ? JsonSerializer.Deserialize<string>(File.ReadAllText(path)) ?? "" : ""; }
  /// <summary>
  /// Writes a uniquely named temp file first, then moves it over the target file.
  /// </summary>
  public void Save(string workflow, string printer) { var path = PathFor(workflow); Directory.CreateDirectory(folder); var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(printer)); File.Move(tmp, path, true); }
}
