/*
 * Holds inspector, plant and Sloc lists plus optional per-workspace overrides, with fixed Demo
 * values.
 */
namespace MitaVio.Core;
public interface IReferenceCatalogReader { ReferenceCatalog Read(); }
public sealed record ReferenceCatalog(IReadOnlyList<string> Inspectors,IReadOnlyList<string> Plants,IReadOnlyList<string> Slocs,IReadOnlyList<string>? VendorPlants=null,IReadOnlyList<string>? ToolkitPlants=null,IReadOnlyList<string>? MaintenancePlants=null,IReadOnlyList<string>? VendorSlocs=null,IReadOnlyList<string>? ToolkitSlocs=null,string? DefaultInspector=null) {
  public static ReferenceCatalog Demo { get; } = new(["Demo Inspector","Demo Inspector 2"], ["NL10","NL05"], ["0003","0005","0008","D008","D010","DMRP","TFLJ","TRPC","TCAL","TCER","3003"]);
  /// <summary>
  /// Vendor returns and Toolkits swap in their own Plants and Slocs where those are non-null, else
  /// keep the base lists; other workspaces get this catalog unchanged.
  /// </summary>
  public ReferenceCatalog ForWorkspace(string workspace) => workspace switch { "Vendor returns" => this with { Plants=VendorPlants??Plants, Slocs=VendorSlocs??Slocs }, "Toolkits" => this with { Plants=ToolkitPlants??Plants, Slocs=ToolkitSlocs??Slocs }, _ => this };
}
