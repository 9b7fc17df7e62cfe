/*
 * Builds the mail templates sent after an inspection is posted. There is one for special tools and
 * one for a default storage location, each added only when its flag is set, so the list holds
 * zero, one or two entries in that order.
 */
using System.Net;

namespace MitaVio.Core;

/// <summary>Pure post-submit mail descriptors; transport and preference IO stay at the host edge.</summary>
public static class InspectionNotifications
{
    public static IReadOnlyList<InspectionMailTemplate> ForPosted(InspectionDraft inspection, bool special, bool defaultCr01)
    {
        var templates = new List<InspectionMailTemplate>();
        // This is the shared HTML detail block. Field values are encoded and all but the delivery
        // number are uppercased, while subjects embed the raw values.
        var details = "<br><span style='font-weight:bold'>Delivery number: </span>" + H(inspection.DeliveryNumber) + "<br><span style='font-weight:bold'>12NC:</span> " + H(inspection.Material.ToUpperInvariant()) + "<br><span style='font-weight:bold'>Serial number:</span> " + H(inspection.SerialNumber.ToUpperInvariant()) + "<br><span style='font-weight:bold'>Sent to sloc:</span> " + H(inspection.Sloc.ToUpperInvariant()) + "<br><br>";
        if (special)
            templates.Add(new InspectionMailTemplate("person.one@company.example; person.two@company.example", "", inspection.Inspector + " has handled a special tool from delivery number: " + inspection.DeliveryNumber, "Hi all,<br><br> I have Finished this tool within the <span style='font-weight:bold'>Special</span> delivery numbers.<br> Here is the information:<br>" + details, ""));
        if (defaultCr01)
            templates.Add(new InspectionMailTemplate("tools.desk@company.example; person.three@company.example", "", inspection.Inspector + " has handled a reticle within the default SLOC " + inspection.Sloc.ToUpperInvariant() + " (POSO)", "Hello all,<br><br> I have finished this tool within the <span style='font-weight:bold'>Default SLOC " + H(inspection.Sloc.ToUpperInvariant()) + "</span>.<br><br> Here is the information:" + details, ""));
        return templates;
    }

    /// <summary>
    /// Encodes characters such as &lt; and &amp; so that field values show as text inside the HTML
    /// body.
    /// </summary>
    internal static string H(string text) => WebUtility.HtmlEncode(text);
}
