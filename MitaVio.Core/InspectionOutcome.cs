namespace MitaVio.Core;

/// <summary>Business outcome carried by the outgoing storage location; a pass is the single value 0003.</summary>
public static class InspectionOutcome
{
    /// <summary>
    /// Surrounding whitespace is ignored but the match is exact otherwise, so null, empty or any
    /// other code is a fail.
    /// </summary>
    public static bool IsOk(string? sloc) => string.Equals(sloc?.Trim(), "0003", StringComparison.Ordinal);
}
