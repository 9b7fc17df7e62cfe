/*
 * Fill returns a copy of the template whose subject and body are filled from an inspection draft,
 * with recipients left unchanged.
 */
namespace MitaVio.Core;

/// <summary>Mail shape plus the replacements given as `;token:field;` pairs.</summary>
public sealed record InspectionMailTemplate(string To, string Cc, string Subject, string Body, string Replacements)
{
    public InspectionMailTemplate Fill(InspectionDraft inspection)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["delivery number"] = inspection.DeliveryNumber, ["12nc"] = inspection.Material.ToUpperInvariant(), ["serial number"] = inspection.SerialNumber, ["inspector"] = inspection.Inspector };
        string Apply(string text)
        {
            foreach (var pair in Replacements.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(':', 2);
                // Each entry splits at its first colon into a token and a field name, matched
                // ignoring case against delivery number, 12nc (uppercased), serial number and
                // inspector. An empty token or unknown field throws, and ;{sn}:serial number;
                // replaces every {sn}.
                if (parts.Length != 2 || parts[0].Length == 0 || !fields.TryGetValue(parts[1], out var value)) throw new InvalidOperationException($"Unrecognized email replacement: {pair}");
                text = text.Replace(parts[0], value, StringComparison.Ordinal);
            }
            return text;
        }
        return this with { Subject = Apply(Subject), Body = Apply(Body) };
    }
}
