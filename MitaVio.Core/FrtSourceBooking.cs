/*
 * Finds a tool's most recent accepted booking from lifecycle rows and checks that it is in plant
 * NL10, SLOC D008, giving a user-facing message when it is not.
 */
namespace MitaVio.Core;
public sealed record FrtSourceBooking(string Plant,string Sloc,string Movement,DateTime MovedAt);
public sealed record LifecycleBookingRow(string Movement,string Plant,string Sloc,string Date,string Time);
/// <summary>
/// Trims and upper-cases first, so " y09 " is accepted.
/// </summary>
public static class FrtSourceBookingRules{ public static bool Accepted(string movement)=>movement.Trim().ToUpperInvariant() is "311" or "Y09" or "101" or "262" or "315" or "202";
 /// <summary>
 /// A null booking means the booking could not be confirmed; otherwise plant and Sloc are compared
 /// trimmed and case-insensitively, blanks are shown as Unknown, and null is returned when both
 /// match.
 /// </summary>
 public static string? Error(FrtSourceBooking? booking)=>booking is null?"FRT inspections are only allowed for tools currently booked in plant NL10 and SLOC D008.\n\nThe current booking could not be confirmed. Scan the tool again.":!booking.Plant.Trim().Equals("NL10",StringComparison.OrdinalIgnoreCase)||!booking.Sloc.Trim().Equals("D008",StringComparison.OrdinalIgnoreCase)?$"FRT inspections are only allowed for tools currently booked in plant NL10 and SLOC D008.\n\nCurrent booking: {(string.IsNullOrWhiteSpace(booking.Plant)?"Unknown":booking.Plant)} / {(string.IsNullOrWhiteSpace(booking.Sloc)?"Unknown":booking.Sloc)}.\nCorrect the booking in SAP, then scan the tool again.":null;
 /// <summary>
 /// Only rows with accepted movements are parsed, so bad dates or times in other rows are ignored;
 /// a time such as "9:05:00" or "090500" is added to the date. Parse failures, no accepted rows, or
 /// latest-time ties that disagree on plant and Sloc all throw with the unconfirmed-booking
 /// message.
 /// </summary>
 public static FrtSourceBooking Latest(IEnumerable<LifecycleBookingRow> rows){var accepted=rows.Where(r=>Accepted(r.Movement)).Select(r=>{DateTime date;try{date=SapRules.LifecycleDate(r.Date);}catch{throw new InvalidOperationException(Error(null)!);}if(!TimeSpan.TryParseExact(r.Time.Trim(),["h\\:mm\\:ss","hh\\:mm\\:ss","hhmmss"],System.Globalization.CultureInfo.InvariantCulture,out var time)||time.TotalDays>=1)throw new InvalidOperationException(Error(null)!);return new FrtSourceBooking(r.Plant.Trim().ToUpperInvariant(),r.Sloc.Trim().ToUpperInvariant(),r.Movement.Trim().ToUpperInvariant(),date+time);}).ToList();if(accepted.Count==0)throw new InvalidOperationException(Error(null)!);var latest=accepted.Max(b=>b.MovedAt);var matching=accepted.Where(b=>b.MovedAt==latest).ToArray();if(matching.Select(b=>(b.Plant,b.Sloc)).Distinct().Count()!=1)throw new InvalidOperationException(Error(null)!);return matching[0];}}
