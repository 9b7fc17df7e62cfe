/*
 * Turns stored checklist values into question and answer lists for display. DecodeFrt accepts two
 * formats: values starting with R6:, R7: or R8: are restored through FrtChecklist and its
 * displayed questions are read back, while any other value is read as a legacy hexadecimal bitmask
 * with an optional version prefix. Each bit of the bitmask maps in order to a fixed caption.
 * DecodeToolkit restores a ToolkitChecklist and reports six of its fields.
 */
using System.Linq;

namespace MitaVio.Core;

public sealed record HistoricalAnswer(string Question, string Answer, IReadOnlyList<HistoricalOption>? Options = null);

public static class HistoricalChecklist
{
    public static IReadOnlyList<HistoricalAnswer> DecodeFrt(string value, string plant, string material)
    {
        // Apostrophes are removed before the prefix check, so a quoted snapshot still matches.
        value = value.Replace("'", "").Trim();
        if (value.StartsWith("R6:", StringComparison.Ordinal) || value.StartsWith("R8:", StringComparison.Ordinal) || value.StartsWith("R7:", StringComparison.Ordinal))
        {
            var model = new FrtChecklist(plant, material, null, null);
            model.RestoreSnapshot(value);
            // Any answer other than 'Y' or 'N' shows as "Not answered".
            return model.Displayed.Select(q => new HistoricalAnswer(q.Caption, q.Answer == 'Y' ? "Yes" : q.Answer == 'N' ? "No" : "Not answered")).ToArray();
        }
        // Upper-casing lets lowercase hex digits and a lowercase x prefix pass the checks below.
        value = value.ToUpperInvariant();
        int version = 0;
        // A digit followed by X or ~ selects the version, so "3X1F" gives version 3 and hex "1F";
        // without a prefix the version stays 0.
        if (value.Length >= 2 && value[1] is 'X' or '~')
        {
            if (value[0] is < '0' or > '5') throw new InvalidOperationException("Unsupported legacy checklist version.");
            version = value[0] - '0'; value = value[2..];
        }
        // The version picks the bit count, for example version 3 uses 17 bits.
        int[] lengths = [14,15,16,17,20,21]; int length = lengths[version];
        // Six hex digits give at most 24 bits, which covers the 21-bit maximum.
        if (value.Length is < 1 or > 6 || value.Any(c => !"0123456789ABCDEF".Contains(c))) throw new InvalidOperationException("Invalid legacy checklist hexadecimal value.");
        // For version 0 the value must be below 16384.
        uint number = Convert.ToUInt32(value, 16); if (number >= (1u << length)) throw new InvalidOperationException("Legacy checklist exceeds its version length.");
        // The highest bit comes first. For version 0 and "1", only the 14th caption (NXE, NXT or
        // EUV) reads Yes.
        string bits = Convert.ToString(number, 2).PadLeft(length, '0');
        string[] captions = ["Does it have TRP on ZPACK?","Does it need to be reworked (U3)?","Is it a calibration tool?","Calibration expired or due to expire under the rules used at the time?","Is the Maintenance Plant NL05?","Is it a certification tool?","Certification expired or due to expire under the rules used at the time?","Tool has a valid MN?","Tool has visible damages?","Is damage mentioned in the MN?","Tool is Incomplete?","Missing components mentioned in the MN?","Special packaging is incorrect in comparison with the Information in Zpack?","Is there NXE, NXT or EUV within the description?","Is it a NEN tool?","NEN certification expired or due to expire under the rules used at the time?","Is the product hierarchy SPEC EUV?","Does the tool have CG 1, 2, or 3 in ZPACK?","Is the tool Out of Scope?","Is it a Reticle?","Is the tool matching with TRP in ZPACK?"];
        // Only the first length captions are used, so older versions omit the later questions.
        return bits.Select((bit, index) => new HistoricalAnswer(captions[index], bit == '1' ? "Yes" : "No")).ToArray();
    }
    public static IReadOnlyList<HistoricalAnswer> DecodeToolkit(string value)
    {
        var model = ToolkitChecklist.Restore(value);
        // The MN flags are compared with true, so both null and false show as "No".
        return
        [
            new HistoricalAnswer("Status of the toolkit before inspection", model.Before),
            new HistoricalAnswer("Quantity of tools according to BOM structure", model.BomQuantity),
            new HistoricalAnswer("Quantity of tools physically inspected", model.InspectedQuantity),
            new HistoricalAnswer("Status of the toolkit after inspection", model.After),
            new HistoricalAnswer("Did it have an MN when we received it?", model.ReceivedMn == true ? "Yes" : "No"),
            new HistoricalAnswer("Did we create or update the MN?", model.ChangedMn == true ? "Yes" : "No")
        ];
    }
}
