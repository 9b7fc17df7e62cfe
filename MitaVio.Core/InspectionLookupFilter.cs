/*
 * Empty criteria match any row, and text compares ignoring case. Delivery compares as a number, so
 * 00123 matches 123 and a non-numeric filter matches nothing. From and To bound the end time
 * inclusively, and a row with no end time fails either bound.
 */
namespace MitaVio.Core;

/// <summary>Immutable criteria for completed-order lookup.</summary>
public sealed record InspectionLookupFilter(
    string Inspector = "",
    string Delivery = "",
    string Serial = "",
    string Material = "",
    DateTime? From = null,
    DateTime? To = null)
{
    public bool Matches(InspectionRecord row)
    {
        static bool Equal(string filter, string value) => filter.Length == 0 || filter.Equals(value, StringComparison.OrdinalIgnoreCase);
        bool delivery = Delivery.Length == 0 || long.TryParse(Delivery, out var wanted) && long.TryParse(row.DeliveryNumber, out var stored) && wanted == stored;
        return Equal(Inspector, row.Inspector) && delivery && Equal(Serial, row.SerialNumber) && Equal(Material, row.Material)
            && (From is null || row.Ended >= From) && (To is null || row.Ended <= To);
    }
}
