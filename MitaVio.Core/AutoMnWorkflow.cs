/*
 * Guards creation of an MN in SAP so that a retry after a crash or error cannot create a second
 * one for the same tool. Each tool gets a key from system, client, upper-cased material and
 * normalized serial. A lock file on that key lets only one run or resolution proceed at a time.
 * Run writes a pending record before calling create, then records the returned number, and writes
 * a receipt named by the request fingerprint after readback, upload and field checks. A leftover
 * pending record blocks new runs until ResolveReviewed, given contents the user reviewed via
 * ReadPending, writes an audit file and deletes it.
 */
using System.Text;
using System.Text.Json;

namespace MitaVio.Core;

public sealed record AutoMnRequest(string ShortText, string FullText, string Attachment = "")
{
    /// <summary>
    /// Throws InvalidOperationException with a user-facing message for the first rule that fails.
    /// An empty Attachment means no attachment; otherwise it needs a .pdf extension in any case and
    /// an existing file.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ShortText)) throw new InvalidOperationException("Short Description is still empty!");
        // Counts UTF-16 characters, so 40 passes and 41 fails.
        if (ShortText.Length > 40) throw new InvalidOperationException("Short Description: maximum 40 characters.");
        if (string.IsNullOrWhiteSpace(FullText)) throw new InvalidOperationException("Full Description is still empty!");
        if (Attachment.Length > 0 && (!Path.GetExtension(Attachment).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(Attachment))) throw new InvalidOperationException("Select an existing PDF attachment, or leave the attachment empty.");
    }
}
public sealed record AutoMnPending(DateTime Started, SapFrtData Tool, AutoMnRequest Request, string Fingerprint, string CreatedNumber = "");

public sealed class AutoMnWorkflow
{
    /// <summary>
    /// key is the 64-character uppercase hex SHA-256 of the tool identity and prefixes every lock,
    /// pending, receipt and audit file name in folder.
    /// </summary>
    private readonly string folder; private readonly string key;
    public string PendingPath => Path.Combine(folder, key+".pending.json");
    public AutoMnWorkflow(string folder, SapIdentity identity, string material, string serial)
    {
        // Upper-casing material makes "ab12" and "AB12" give the same key; the full path keeps
        // file names stable if the current directory changes.
        this.folder=Path.GetFullPath(folder); key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity.System+"|"+identity.Client+"|"+material.ToUpperInvariant()+"|"+SapRules.NormalizeSerial(serial))));
    }
    /// <summary>
    /// Serializes session, material, serial and the whole request, then appends a hash of the
    /// attachment bytes so new file content at the same path changes the result; returns 64
    /// uppercase hex characters, which Run requires.
    /// </summary>
    public static string Fingerprint(InspectionDraft inspection, AutoMnRequest request)
    {
        var fields=new{inspection.SessionId,material=inspection.Material,serial=inspection.SerialNumber,request};
        string value=JsonSerializer.Serialize(fields);
        if(request.Attachment.Length>0) value+=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(request.Attachment)));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
    private FileStream Acquire()
    {
        Directory.CreateDirectory(folder);
        // FileShare.None makes a second open of the same lock throw IOException while the returned
        // stream is undisposed.
        try { return new(Path.Combine(folder,key+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
        catch(IOException ex){ throw new InvalidOperationException("An Auto MN operation for this tool is already running. Wait for its result.",ex); }
    }
    private string ReceiptPath(string fingerprint) => Path.Combine(folder,key+"."+fingerprint+".completed.json");
    /// <summary>
    /// Writes to a uniquely named temp file, flushes it to disk, then renames it onto path; with
    /// replace false the move throws if path already exists.
    /// </summary>
    private static void WriteDurable<T>(string path,T value,bool replace=false){ string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ stream.Write(JsonSerializer.SerializeToUtf8Bytes(value)); stream.Flush(true);} File.Move(temp,path,replace); }
    public string Run(string fingerprint,AutoMnRequest request,Func<SapFrtData> lookup,Func<SapFrtData,string> create,Action<string> readback,Action<string> upload,Action verifyFields)
    {
        if(fingerprint.Length!=64||!fingerprint.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid Auto MN request fingerprint.");
        using(Acquire())
        {
            var completed=ReceiptPath(fingerprint);
            // A completed fingerprint returns its stored number without calling lookup or create
            // again.
            if(File.Exists(completed)) return JsonSerializer.Deserialize<SapSaveReceipt>(File.ReadAllText(completed))!.Number;
            // Any pending record blocks a new run, whatever its fingerprint.
            if(File.Exists(PendingPath)) throw new InvalidOperationException("An earlier Auto MN attempt needs review before another can be created. Use Review Previous Attempt. Recovery record: "+PendingPath);
            // If lookup throws here, no pending record has been written yet.
            var pending=new AutoMnPending(DateTime.Now,lookup(),request,fingerprint);
            // Written before create so a crash during create still leaves a recovery record.
            WriteDurable(PendingPath,pending);
            try
            {
                string number=create(pending.Tool);
                if(string.IsNullOrWhiteSpace(number)||!number.All(char.IsAsciiDigit)) throw new InvalidOperationException("SAP did not return a valid created MN number.");
                // The number is saved at once, so ResolveReviewed will then refuse to mark the
                // attempt as not completed.
                pending=pending with{CreatedNumber=number}; WriteDurable(PendingPath,pending,true);
                readback(number);
                // Order is create, readback, optional upload and readback, verifyFields, readback.
                if(request.Attachment.Length>0){ upload(number); readback(number); }
                verifyFields(); readback(number);
                // The receipt is written before the pending record is deleted; if a crash falls
                // between, the next Run finds the receipt first and returns its number.
                WriteDurable(completed,new SapSaveReceipt(number,request.FullText,fingerprint,DateTime.Now));
                File.Delete(PendingPath);
                return number;
            }
            catch(Exception ex) { throw new InvalidOperationException(ex.Message+"\nThe MN may already exist. Review the previous attempt before creating another. Recovery record: "+PendingPath,ex); }
        }
    }
    /// <summary>
    /// Parses a pending record and rejects missing parts or a fingerprint that is not 64 hex
    /// characters, wrapping JSON errors as InvalidOperationException.
    /// </summary>
    public AutoMnPending ReadPending(string contents)
    {
        try
        {
            var pending=JsonSerializer.Deserialize<AutoMnPending>(contents)??throw new InvalidOperationException("Recovery record is empty.");
            if(pending.Tool==null||pending.Request==null||pending.CreatedNumber==null||pending.Fingerprint==null||pending.Fingerprint.Length!=64||!pending.Fingerprint.All(Uri.IsHexDigit)) throw new InvalidOperationException("This older or incomplete recovery record needs manual support. No retry was enabled.");
            return pending;
        }catch(JsonException ex){throw new InvalidOperationException("This older recovery record can be read, but needs manual support to resolve. No retry was enabled.",ex);}
    }
    public void ResolveReviewed(string reviewedContents,bool completed,string number,string notes)
    {
        if(string.IsNullOrWhiteSpace(notes)) throw new InvalidOperationException("Enter what you checked in SAP.");
        using(Acquire())
        {
            // The exact text comparison ties the resolution to the record the user actually saw.
            if(!File.Exists(PendingPath)||File.ReadAllText(PendingPath)!=reviewedContents) throw new InvalidOperationException("The recovery record changed. Reopen it before resolving the attempt.");
            var pending=ReadPending(reviewedContents);
            if(string.IsNullOrWhiteSpace(pending.Fingerprint)) throw new InvalidOperationException("This older record cannot be resolved automatically. No retry was enabled.");
            if(!completed&&pending.CreatedNumber.Length>0) throw new InvalidOperationException("A created MN number was recorded. Complete or review that MN; creating another is blocked.");
            // With recorded number "4000123", entering "4000124" throws; with no recorded number
            // any digits-only number is accepted.
            if(completed&&(string.IsNullOrWhiteSpace(number)||!number.All(char.IsAsciiDigit)||pending.CreatedNumber.Length>0&&number!=pending.CreatedNumber)) throw new InvalidOperationException("Enter the recorded MN number you verified in SAP.");
            string audit=PendingPath+".reviewed-"+Guid.NewGuid().ToString("N")+".json";
            // Each resolution leaves its own audit file, which is never deleted here.
            WriteDurable(audit,new{Pending=pending,Completed=completed,Number=number,Notes=notes,Reviewer=Environment.UserDomainName+"\\"+Environment.UserName,At=DateTime.Now});
            if(completed) WriteDurable(ReceiptPath(pending.Fingerprint),new SapSaveReceipt(number,pending.Request.FullText,pending.Fingerprint,DateTime.Now),true);
            // Without a receipt, a later Run with the same fingerprint creates again.
            File.Delete(PendingPath);
        }
    }
}
