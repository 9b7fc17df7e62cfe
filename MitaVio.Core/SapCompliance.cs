/*
 * Turns raw SAP screen text into comparable values and status strings, then into a
 * storage-location decision. SapRules normalizes serials, deliveries and dates and labels
 * lifecycle dates as "Status | Expires: text" strings. SapPresentation maps such strings to
 * display kinds. SapReticleRouting picks a location by reading the "Expired |" and "Due soon |"
 * prefixes. ManualReticleAnswers builds the same prefixed strings from user answers, so both paths
 * share one router. No state is shared, and each method reads only its arguments.
 */
using System.Linq;
using System.Text.RegularExpressions;
namespace MitaVio.Core;
public sealed record SapFrtData(SapIdentity Identity,string Barcode,string Delivery,string Material,string Serial,string Plant,string Description,string Equipment,Dictionary<string,string> Statuses,Dictionary<string,string> Packaging,string OperationalComment,SapNotification? Notification,FrtSourceBooking? SourceBooking=null);
public static class SapRules
{
    /// <summary>
    /// NormalizeSerial strips leading zeros only from all-digit serials, so "000123" and "123"
    /// compare equal, and an all-zero serial becomes "0" rather than empty. A serial such as "0A12"
    /// keeps its zero.
    /// </summary>
    public static string NormalizeText(string value)=>value.Replace("\r\n","\n").Replace('\r','\n');public static string ComparableSavedText(string value)=>Regex.Replace(value.Replace('\u00A0',' '),@"\s+"," ").Trim();public static string NormalizeSerial(string value){value=value.Trim().ToUpperInvariant();if(value.Length>0&&value.All(char.IsAsciiDigit)){value=value.TrimStart('0');if(value.Length==0)value="0";}return value;}
    /// <summary>
    /// Id is not compared, so two separate sessions of one login count as the same login.
    /// </summary>
    public static bool SameLogin(SapIdentity a,SapIdentity b)=>a.System==b.System&&a.Client==b.Client&&a.User==b.User;
    /// <summary>Returns true only for the harmless SAP Easy Access session that can be closed to free an R/3 connection. Work sessions in VT11/ZQM003 must never be included, even if they are otherwise idle for the same user.</summary>
    public static bool CanCloseForPrint(SapSessionState candidate,SapIdentity primary)=>candidate.Identity.Id!=primary.Id&&SameLogin(candidate.Identity,primary)&&!candidate.Busy&&!candidate.HasDialog&&candidate.Transaction.Trim().Equals("SESSION_MANAGER",StringComparison.OrdinalIgnoreCase)&&candidate.Program.Trim().Equals("SAPLSMTR_NAVIGATION",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// ClosedNotification splits on whitespace and compares whole tokens, so "NOCO" counts as
    /// closed but "NOCOX" does not.
    /// </summary>
    public static bool UnsupportedNotification(string messageType,string message)=>messageType.Trim().Equals("E",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(message.Trim(),@"^TRANSACTION QM0[23] NOT ALLOWED FOR NOTIFICATION TYPE [A-Z0-9_]+$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);public static bool ClosedNotification(string status)=>status.ToUpperInvariant().Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).Any(s=>s=="NOCO"||s=="DLFL");
    /// <summary>
    /// A notification counts only if it was created after exactly one year ago and is not in the
    /// future. In LifecycleDate, a four-digit first part means year-month-day, otherwise
    /// day-month-year, so "2024-03-05" and "05/03/2024" both give 5 March 2024. A two-digit year
    /// such as "05.03.24" is below 1900 and is rejected.
    /// </summary>
    public static bool EligibleNotification(DateTime created,DateTime today)=>created>today.AddYears(-1)&&created<=today;public static DateTime LifecycleDate(string text){var p=text.Trim().Replace('/','.').Replace('-','.').Split('.');if(p.Length!=3||p.Any(x=>!int.TryParse(x,out _)))throw new InvalidOperationException("Unrecognized lifecycle date: "+text);int y=int.Parse(p[p[0].Length==4?0:2]),m=int.Parse(p[1]),d=int.Parse(p[p[0].Length==4?2:0]);try{if(y<1900)throw new ArgumentOutOfRangeException();return new DateTime(y,m,d);}catch(ArgumentOutOfRangeException){throw new InvalidOperationException("Invalid lifecycle date: "+text);}}
    /// <summary>Leading zeros are a field artifact, not a safe join key.</summary>
    public static string DeliveryNumber(string text){text=text.Trim();while(text.Length>8&&text[0]=='0')text=text[1..];return text.Length==8&&text.All(char.IsAsciiDigit)?text:"";}
    /// <summary>Protect the "Active Calib."/"Non Ref. vendor" captions by accepting only true lifecycle/date fields.</summary>
    public static string DateStatus(string text,DateTime today){
        text=text.Trim();
        // Known placeholders get a fixed "N/A" expiry.
        if(text.Length==0||text.Equals("n/a",StringComparison.OrdinalIgnoreCase)||text.Equals("not found",StringComparison.OrdinalIgnoreCase))return"Unavailable | Expires: N/A";
        // Only dotted day.month.year text is parsed, so captions and other formats are echoed as
        // "Unavailable", for example "Unavailable | Expires: 2024-03-05".
        if(!DateTime.TryParseExact(text,["d.M.yyyy","dd.MM.yyyy"],System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var exp))return"Unavailable | Expires: "+text;
        // An expiry exactly 30 days after today is "Due soon", 31 days is "Valid", and yesterday
        // is "Expired".
        var status=exp<today.Date?"Expired":exp<=today.Date.AddDays(30)?"Due soon":"Valid";
        // The router and StatusKind match on this "Status |" prefix, so its wording must stay in
        // step with them.
        return status+" | Expires: "+text;
    }
    /// <summary>SAP packaging descriptions may contain punctuation/hyphens (TA-White...). Match DRAVARIO's canonical words, not a raw character class.</summary>
    public static string PackagingKind(string text){var normalized=" "+Regex.Replace(text.ToUpperInvariant(),@"[-/_.()\t\r\n]"," ")+" ";var kinds=new[]{("TA",new[]{"TA","TRANSPORT"}),("CA",new[]{"CA","CLEAN","CLEANROOM"}),("SA",new[]{"SA","SEND","STD CARD BOX"})}.Where(k=>k.Item2.Any(word=>normalized.Contains(" "+word+" ",StringComparison.Ordinal))).ToArray();return kinds.Length==1?kinds[0].Item1:"";}
}
public static class SapPresentation
{
    public static string OperationalKind(string comment)
    {
        // Hyphens become spaces so that "out-of-scope" matches "out of scope".
        comment=comment.Replace("-"," ").Trim().ToLowerInvariant();
        // The negative phrases are checked first because "not in scope" also contains "in scope".
        if (comment.Contains("out of scope") || comment.Contains("not in scope")) return "error";
        if (comment.Contains("in scope")) return "ok";
        return "unknown";
    }

    public static string StatusKind(string value,bool notification=false)
    {
        value=value.Trim().ToUpperInvariant();
        // In notification mode the meaning is reversed: having no valid MN is good, and an
        // existing valid one is flagged.
        if (notification&&value=="NO VALID MN") return "ok";
        if (notification&&value.StartsWith("VALID - ",StringComparison.Ordinal)) return "error";
        if (value is "" or "UNAVAILABLE" or "NOT CHECKED" or "CHECK FAILED" || value.StartsWith("UNAVAILABLE |",StringComparison.Ordinal)) return "unknown";
        // Error words are tested before ok words because "INVALID" contains "VALID" and "NOT
        // AVAILABLE" contains "AVAILABLE".
        if (new[]{"NO VALID MN","INVALID","NOT AVAILABLE","EXPIRED","NEEDS REWORK"}.Any(value.Contains)) return "error";
        // "Due soon | ..." lands here before the ok check could claim it.
        if (value.Contains("DUE SOON") || value.Contains("WARNING")) return "warning";
        if (new[]{"VALID","NO REWORK","NOT REQUIRED","AVAILABLE"}.Any(value.Contains)) return "ok";
        // A bare "REQUIRED" counts as an error only after "NOT REQUIRED" was matched as ok above.
        return value.Contains("REQUIRED") ? "error" : "unknown";
    }
}

/// <summary>Pure expert router from the V2 process. It records a reason and never authorizes execution.</summary>
public sealed record SapReticleDecision(string Sloc,string Status,string Explanation);

public static class SapReticleRouting
{
    /// <summary>
    /// Only the presence of a notification is used, not its content.
    /// </summary>
    public static SapReticleDecision Decide(SapFrtData sap)=>Decide(sap.Notification!=null,sap.Statuses);

    public static SapReticleDecision Decide(bool hasMn,IReadOnlyDictionary<string,string> statuses)
    {
        // A missing key reads as empty, which never counts as due.
        string Status(string key)=>statuses.GetValueOrDefault(key,"");
        // The prefix match is case-sensitive and relies on the exact wording DateStatus produces.
        bool Due(string key)=>Status(key).StartsWith("Expired |")||Status(key).StartsWith("Due soon |");
        if(hasMn)return new("0005","DEFA","An existing MN was confirmed. Attach the MN to the box.");
        // The checks run in priority order. If certification and calibration are both due,
        // certification wins and the result is TCER.
        if(Due("Certification"))return new("TCER","CERT/CTRL","No MN found. Certification is expired or due within 30 days; certification goes first.");
        if(Due("Calibration"))return new("TCAL","CLBR","No MN found. Calibration is expired or due within 30 days.");
        if(Due("NEN3140")||Due("Control"))return new("TCER","CERT/CTRL","No MN found. NEN3140 or control is expired or due within 30 days.");
        // Unavailable or unknown dates fall through to here, as do valid ones.
        return new("0003","USAB","No MN found and no dates are expired or due within 30 days. Unknown or unavailable dates do not require 0005. Apply the QC label before putaway.");
    }
}

public enum ReticleDateState { Unknown, Due, Valid }

/// <summary>User-supplied answers for DRAVARIO 2026.1-v2 stock 1 before a SAP lookup. SyriTor deliberately does not infer these dates.</summary>
public sealed record ManualReticleAnswers(bool HasMn,ReticleDateState Calibration=ReticleDateState.Unknown,ReticleDateState Certification=ReticleDateState.Unknown,ReticleDateState Control=ReticleDateState.Unknown,ReticleDateState Nen=ReticleDateState.Unknown)
{
    /// <summary>
    /// Each answer is turned into a status prefix the router recognizes. Unknown becomes
    /// "Unavailable |", so like Valid it never counts as due.
    /// </summary>
    public SapReticleDecision Decide()=>SapReticleRouting.Decide(HasMn,new Dictionary<string,string>
    {
        ["Calibration"]=Calibration switch{ReticleDateState.Due=>"Due soon |",ReticleDateState.Valid=>"Valid |",_=>"Unavailable |"},
        ["Certification"]=Certification switch{ReticleDateState.Due=>"Due soon |",ReticleDateState.Valid=>"Valid |",_=>"Unavailable |"},
        ["Control"]=Control switch{ReticleDateState.Due=>"Due soon |",ReticleDateState.Valid=>"Valid |",_=>"Unavailable |"},
        ["NEN3140"]=Nen switch{ReticleDateState.Due=>"Due soon |",ReticleDateState.Valid=>"Valid |",_=>"Unavailable |"},
    });
}
