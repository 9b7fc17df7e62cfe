/*
 * Collects the distinct names of other inspectors who already have history records for a given
 * delivery.
 */
namespace MitaVio.Core;
public static class FrtEntryNotices
{
    /// <summary>
    /// Delivery numbers must match exactly, while inspector names compare case-insensitively, so
    /// "Ann" and "ANN" count as one name and the current inspector is excluded in any casing.
    /// </summary>
    public static IReadOnlyList<string> OtherInspectors(IEnumerable<InspectionRecord> history,string delivery,string currentInspector)=>
        history.Where(record=>record.DeliveryNumber==delivery&&!record.Inspector.Equals(currentInspector,StringComparison.OrdinalIgnoreCase))
            .Select(record=>record.Inspector)
            .Where(name=>!string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
