/*
 * Fills a session, takes its draft and checks the notification mails built from it: ForPosted with
 * both flags, ForPosted with neither, and a custom InspectionMailTemplate whose Replacements
 * string lists the placeholders it may substitute.
 */
namespace MitaVio.Tests;

public class InspectionNotificationsTests
{
    [Fact]
    public void PostedInspectionMailsAreFilledFromTheDraft()
    {
        var draft = InspectionSessionTests.Fill(new InspectionSession("Demo Inspector")).Draft() with { SerialNumber = "<sn>", Sloc = "cr01" };
        var mails = InspectionNotifications.ForPosted(draft, true, true);
        Assert.Equal(["Demo Inspector has handled a special tool from delivery number: 51234567", "Demo Inspector has handled a reticle within the default SLOC CR01 (POSO)"], mails.Select(m => m.Subject));
        // The serial "<sn>" is uppercased and HTML-encoded in the body.
        Assert.Contains("&lt;SN&gt;", mails[0].Body);
        Assert.Empty(InspectionNotifications.ForPosted(draft, false, false));

        var template = new InspectionMailTemplate("desk@x", "", "Tool #M# #S#", "Delivery #D# by #I#", ";#M#:12nc;#S#:Serial Number;#D#:delivery number;#I#:inspector;");
        // Fill uppercases the material. The serial in the subject keeps its raw "<sn>", unlike the
        // posted mail body.
        Assert.Equal(template with { Subject = "Tool SERV.123.45678 <sn>", Body = "Delivery 51234567 by Demo Inspector" }, template.Fill(draft with { Material = "serv.123.45678" }));
        // A placeholder outside the recognised set makes Fill throw.
        Assert.Equal("Unrecognized email replacement: #C#:colour", Assert.Throws<InvalidOperationException>(() => (template with { Replacements = "#C#:colour" }).Fill(draft)).Message);
    }
}
