/*
 * Defines the data for a checklist: questions carrying an answer and display flags, a result
 * record with texts and optional display switches, and an exception type carrying a message for an
 * incomplete checklist.
 */
using System.Text.Json;

namespace MitaVio.Core;

public sealed class ChecklistQuestion
{
    public ChecklistQuestion(string key, string caption, string tags, bool visible, int order)
    {
        Key = key;
        Caption = caption;
        Tags = tags;
        Visible = visible;
        Applicable = true;
        Enabled = true;
        Order = order;
        // Every new question starts Applicable and Enabled, not Invalid, with answer 'U'.
        Answer = 'U';
    }
    public string Key { get; }
    public string Caption { get; set; }
    public string Tags { get; }
    public bool Visible { get; set; }
    public bool Applicable { get; set; }
    public bool Enabled { get; set; }
    public bool Invalid { get; set; }
    public int Order { get; set; }
    public char Answer { get; set; }
    /// <summary>
    /// Enabled and Invalid do not affect whether a question is displayed.
    /// </summary>
    public bool Displayed => Visible && Applicable;
}

public sealed record ChecklistResult(string Heading, string Reason, string Inspection, string MnAction, string Sloc, string Status, string NextAction, bool OpenMnReport = false,
                                     bool ShowGmld = false, bool ShowCertificationPicture = false);
public sealed class ChecklistIncompleteException(string message) : Exception(message);
