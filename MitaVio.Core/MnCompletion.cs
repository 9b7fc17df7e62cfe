/*
 * Orders MN completion through caller-supplied callbacks: save the attachment, then save SAP, then
 * print, skipping steps already done.
 */
namespace MitaVio.Core;

public enum MnCompletionResult { Completed, SaveCancelled, PrintDidNotStart }

/// Saves the attachment first, then records SAP, then prints.
public static class MnCompletion
{
    public static async Task<MnCompletionResult> RunAsync(bool attachmentSaved, bool sapRequired, bool sapSaved,
        Func<Task<bool>> saveAttachment, Func<Task> saveSap, Func<Task<bool>> print, bool attachmentRequired = true)
    {
        // Without an attachment, nothing is printed, a SAP lookup is mandatory, and SAP is saved
        // only if still pending.
        if (!attachmentRequired)
        {
            if (!sapRequired)
                throw new InvalidOperationException("A SAP lookup is required to save an MN without an attachment.");
            if (!sapSaved) await saveSap();
            return MnCompletionResult.Completed;
        }
        // A declined attachment save stops before SAP or print runs.
        if (!attachmentSaved && !await saveAttachment())
            return MnCompletionResult.SaveCancelled;
        if (sapRequired && !sapSaved) await saveSap();
        // A false print result still leaves the attachment and SAP saved.
        return await print() ? MnCompletionResult.Completed : MnCompletionResult.PrintDidNotStart;
    }
}
