/*
 * Runs a guided tool-inspection checklist in which each answer changes which questions are shown,
 * in what order, and which final destination is given. Choose is the only public path for answers.
 * It rejects hidden, disabled or read-only questions, hands the answer to Answer to update the
 * tri-state dictionary and visibility, and lets ApplyMatrix pick a mode from the three entry
 * answers. It then recomputes order and the packaging branch. Finish reads the shared states top
 * to bottom, and the first matching rule becomes a ChecklistResult. Snapshot and RestoreSnapshot
 * store displayed answers as a string, and a restored checklist is read-only.
 */
namespace MitaVio.Core;

public sealed class FrtChecklist
{
    /// <summary>
    /// Questions of the full inspection. They are hidden in NONE and LIGHT mode, and in LIGHT mode
    /// their states are forced to false so later Yes checks on them fail.
    /// </summary>
    static readonly string[] Full = ["trp", "u3_rework", "cal", "cal_exp", "Maintenance", "cert", "cert_exp", "nen", "nen_exp"];
    /// <summary>
    /// Questions shown in both LIGHT and FULL mode and hidden in NONE mode.
    /// </summary>
    static readonly string[] Light = ["cg", "damaged", "mentioned", "incomplete", "missing", "packaging", "hierarchy"];
    /// <summary>
    /// Questions shown once the tool has been matched against a TRP, either the one in ZPACK or the
    /// physical or comparison path.
    /// </summary>
    static readonly string[] BaseAfterTrp = ["cg", "u3_rework", "cal", "cert", "nen", "damaged", "incomplete", "packaging", "hierarchy"];
    /// <summary>
    /// Follow-up questions that SetAfterTrp always hides first and then shows again only when their
    /// parent answer is yes.
    /// </summary>
    static readonly string[] Conditional = ["cal_exp", "Maintenance", "cert_exp", "nen_exp", "mentioned", "missing", "component_12nc", "package_12nc"];
    /// <summary>
    /// Questions of the no-TRP branch, all cleared whenever trp is answered either way.
    /// </summary>
    static readonly string[] NoTrp = ["physical_trp", "physical_match", "comparison_info", "damaged", "incomplete", "packaging", "component_12nc", "package_12nc"];
    /// <summary>
    /// Display order used in LIGHT mode only; questions not listed here keep whatever order they
    /// already had.
    /// </summary>
    static readonly string[] LightOrder = ["out_of_scope", "reticle", "MN", "cg", "packaging", "package_12nc", "damaged", "cal_exp", "mentioned", "incomplete", "component_12nc", "hierarchy"];
    /// <summary>
    /// Packaging condition questions inserted as a block at the position of the packaging gate;
    /// each "_known" entry follows the issue it qualifies.
    /// </summary>
    static readonly string[] PackagingKeys = ["pkg_ok", "pkg_damaged", "pkg_damaged_known", "pkg_missing", "pkg_missing_known", "pkg_incorrect", "pkg_incorrect_known"];
    static readonly string[] PackagingIssues = ["pkg_damaged", "pkg_missing", "pkg_incorrect"];
    /// <summary>
    /// Tri-state answers keyed case-insensitively, where null means unknown. It also holds derived
    /// keys that are not questions, such as light_trp, package_known, packaging_damage_known and
    /// cleanroom.
    /// </summary>
    readonly Dictionary<string, bool?> states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When present, a reticle's MN answer and destination come from this data instead of from
    /// manual answers.
    /// </summary>
    readonly SapFrtData? sap;
    ManualReticleAnswers? manualReticle;
    public string Plant { get; }
    public string Material { get; }
    public string? SpecialSloc { get; }
    /// <summary>
    /// The position of each question in this list fixes its character position in a snapshot.
    /// </summary>
    public List<ChecklistQuestion> Questions { get; } = FrtQuestions.Create();
    /// <summary>
    /// One of "", "NONE", "LIGHT" or "FULL". It stays empty until all three entry questions have an
    /// answer.
    /// </summary>
    public string Mode { get; private set; } = "";
    public bool ReadOnly { get; private set; }
    public List<AnswerStep> AnswerHistory { get; } = [];

    public FrtChecklist(string plant, string material, string? specialSloc = null, SapFrtData? sap = null)
    {
        this.sap = sap;
        Plant = plant;
        Material = material;
        SpecialSloc = specialSloc;
        // The Maintenance question applies only at plant NL05, compared case-insensitively.
        Q("Maintenance").Applicable = plant.Equals("NL05", StringComparison.OrdinalIgnoreCase);
        Q("missing").Caption = "Does the MN mention missing components?";
        // Gives every question its initial order value before any answer exists.
        Reorder();
    }

    /// <summary>
    /// Single throws when the key is absent or matches more than one question, so every key used
    /// below must exist exactly once.
    /// </summary>
    public ChecklistQuestion Q(string key) => Questions.Single(q => q.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    public IEnumerable<ChecklistQuestion> Displayed => Questions.Where(q => q.Displayed).OrderBy(q => q.Order);
    /// <summary>
    /// A key that was never stored reads as null, the same as an explicitly cleared one.
    /// </summary>
    bool? V(string key) => states.GetValueOrDefault(key);
    bool Yes(string key) => V(key) == true;
    void State(string key, bool? value) => states[key] = value;
    /// <summary>
    /// Only the displayed answer is reset to 'U'; the matching entry in states is left unchanged,
    /// so callers clear it separately with State.
    /// </summary>
    void Reset(params string[] keys) { foreach (var k in keys) Q(k).Answer = 'U'; }
    void Show(bool visible, params string[] keys) { foreach (var k in keys) Q(k).Visible = visible; }
    /// <summary>
    /// Changes visibility by tag rather than by key, so one call can affect several questions that
    /// share a tag.
    /// </summary>
    void Flip(string tag, bool visible) { foreach (var q in Questions.Where(q => q.Tags.Contains(tag, StringComparison.OrdinalIgnoreCase))) q.Visible = visible; }
    /// <summary>
    /// Material numbers are trimmed and upper-cased before the comparison, so surrounding spaces
    /// and letter case do not matter.
    /// </summary>
    bool Gmld => Material.Trim().ToUpperInvariant() is "SERV.659.54671" or "SERV.659.54672";

    /// <summary>Installs the reticle answers chosen manually without SAP data.</summary>
    public void SetManualReticle(ManualReticleAnswers answers)
    {
        // Manual reticle answers are accepted only when there is no SAP data and reticle has been
        // answered yes.
        if (sap is not null || !Yes("reticle")) throw new InvalidOperationException("Select a manual reticle first.");
        manualReticle = answers;
        State("MN", answers.HasMn);
        Q("MN").Answer = answers.HasMn ? 'Y' : 'N';
        // Every question except the two entry questions is hidden, so MN keeps its derived answer
        // but is no longer shown.
        foreach (var q in Questions) q.Visible = q.Key is "out_of_scope" or "reticle";
        Reorder();
    }

    /// <summary>
    /// Empty until out_of_scope, reticle and MN all hold a value, then one Y or N per question in
    /// that order; for example no, no, yes gives "NNY".
    /// </summary>
    public string EntryKey => !new[] { "out_of_scope", "reticle", "MN" }.All(k => V(k).HasValue) ? "" : string.Concat(new[] { "out_of_scope", "reticle", "MN" }.Select(k => Yes(k) ? "Y" : "N"));

    /// <summary>
    /// Returns false without recording history when the question is read-only, disabled or not
    /// displayed; otherwise the whole visibility and packaging state is recomputed.
    /// </summary>
    public bool Choose(string key, bool answer)
    {
        var q = Q(key);
        if (ReadOnly || !q.Enabled || !q.Displayed) return false;
        // The scope answer decides the question graph; changing it
        // invalidates every derived visibility state.
        if (key == "out_of_scope" && q.Answer != 'U' && q.Answer != (answer ? 'Y' : 'N'))
        {
            states.Clear();
            Mode = "";
            manualReticle = null;
            foreach (var other in Questions.Where(x => x.Key != "out_of_scope"))
            {
                other.Answer = 'U';
                other.Invalid = false;
                other.Visible = other.Key is "reticle" or "MN";
            }
        }
        // Turning a yes reticle into no clears the mode and MN so that ApplyMatrix can choose
        // again once MN is answered.
        if (key == "reticle" && !answer && Yes("reticle"))
        {
            Mode = "";
            State("MN", null);
            Q("MN").Answer = 'U';
            Q("MN").Visible = true;
        }
        // Any reticle answer drops stored manual answers, so the re-install step below only runs
        // for answers to other questions.
        if (key == "reticle") manualReticle = null;
        Answer(q.Key, answer);
        AnswerHistory.Add(new AnswerStep(q.Key, answer));
        // With SAP data the MN answer is taken from whether a notification exists, and the
        // checklist collapses to the two entry questions after every answer.
        if (sap is not null && Yes("reticle"))
        {
            State("MN", sap.Notification is not null);
            Q("MN").Answer = sap.Notification is null ? 'N' : 'Y';
            foreach (var item in Questions) item.Visible = item.Key is "out_of_scope" or "reticle";
        }
        if (manualReticle is not null && Yes("reticle")) SetManualReticle(manualReticle);
        // The damage 12NC follow-up exists only in FULL mode for a displayed, yes-answered damaged
        // question, and never for a reticle routed by SAP data.
        Q("damage_12nc").Visible = Mode == "FULL" && Q("damaged").Displayed && Yes("damaged") && (sap is null || !Yes("reticle"));
        if (!Q("damage_12nc").Visible) { State("damage_12nc", null); Reset("damage_12nc"); }
        // Reorder must run before RefreshPackaging because that method compares order values
        // against the packaging gate; it runs again once packaging visibility has changed.
        Reorder();
        RefreshPackaging();
        Reorder();
        return true;
    }

    /// <summary>
    /// Stores the answer character, clears the invalid mark and dispatches on the key, while any
    /// "pkg_" key goes to AnswerPackaging. Several cases store the answer under a different state
    /// key depending on Mode, and an unknown key throws.
    /// </summary>
    void Answer(string key, bool answer)
    {
        var q = Q(key); q.Answer = answer ? 'Y' : 'N'; q.Invalid = false;
        if (key.StartsWith("pkg_")) { AnswerPackaging(key, answer); return; }
        switch (key)
        {
            case "out_of_scope" or "reticle":
                // ApplyMatrix does nothing until all three entry answers are known.
                State(key, answer); ApplyMatrix(); break;
            case "MN":
                State(key, answer);
                if (answer)
                {
                    ApplyMatrix();
                    // In LIGHT mode an existing MN shows the issue question instead of the
                    // missing-components question, and non-GMLD tools drop the incomplete branch.
                    if (Mode == "LIGHT")
                    {
                        Q("mentioned").Caption = "Are there any issues mentioned in the MN?";
                        Show(true, "mentioned"); Show(false, "missing");
                        State("missing", false); Reset("missing");
                        if (!Gmld) { State("incomplete", false); State("component_12nc", null); Reset("incomplete", "component_12nc"); Show(false, "incomplete", "component_12nc"); }
                    }
                    else if (Mode == "FULL")
                    {
                        Show(true, "mentioned", "missing");
                    }
                }
                else
                {
                    // Without an MN, both MN follow-ups are forced to no and hidden before the
                    // mode is derived.
                    State("mentioned", false); State("missing", false); Reset("mentioned", "missing"); Show(false, "mentioned", "missing"); ApplyMatrix();
                }
                break;
            case "cal":
                // The cal answer controls every question tagged cal_exp. A no also closes the
                // Maintenance branch, because expiry cannot apply without calibration.
                State(key, answer); Flip("cal_exp", answer);
                if (!answer) { State("cal_exp", false); State("Maintenance", false); Reset("cal_exp", "Maintenance"); Flip("maint", false); }
                break;
            case "cal_exp":
                // In LIGHT mode this question is reused for the packaging 12NC, so its answer is
                // stored as packaging_damage_known and not as cal_exp.
                if (Mode == "LIGHT") State("packaging_damage_known", answer);
                else
                {
                    State(key, answer);
                    if (answer)
                    {
                        // Maintenance follows an expired calibration only at plant NL05.
                        if (Plant.Equals("NL05", StringComparison.OrdinalIgnoreCase)) Flip("maint", true);
                    }
                    else { State("Maintenance", false); Reset("Maintenance"); Flip("maint", false); }
                }
                break;
            case "nen":
            case "cert":
                // The follow-up tag is built from the key, so "cert" controls "cert_exp" and "nen"
                // controls "nen_exp".
                State(key, answer); Flip(key + "_exp", answer);
                if (!answer) { State(key + "_exp", false); Reset(key + "_exp"); }
                break;
            case "nen_exp":
            case "cg":
            case "cert_exp":
            case "Maintenance":
            case "mentioned":
                State(key, answer);
                break;
            case "hierarchy":
                // The hierarchy answer is copied to cleanroom, and Finish needs both to route a
                // tool to 3003.
                State(key, answer); State("cleanroom", answer); break;
            case "trp":
                // Either trp answer discards trp_match and the whole no-TRP branch before the
                // chosen branch is shown.
                State(key, answer); State("trp_match", null); ResetNoTrp();
                if (answer)
                {
                    Show(false, "physical_trp", "physical_match", "comparison_info", "component_12nc", "package_12nc"); Flip("default", true); Show(true, "trp_match");
                }
                else
                {
                    // Without a TRP only the entry questions, trp and physical_trp stay visible,
                    // and RefreshNoTrp opens the rest step by step.
                    Reset("trp_match"); Show(false, "trp_match"); Flip("default", false); Show(true, "out_of_scope", "reticle", "MN", "trp", "physical_trp");
                }
                break;
            case "trp_match":
                State(key, answer); SetAfterTrp(answer); break;
            case "u3_rework":
                {
                    // The previous value is read before storing so that only a real change from
                    // yes to no clears the forced answers.
                    var previous = Yes(key); State(key, answer);
                    if (answer)
                    {
                        Flip("u3", false);
                        if (Gmld) Flip("gmldcert", true);
                        // Calling Answer recursively sets each answer to N; cal runs first because
                        // its no resets cal_exp and Maintenance, which the next two calls then set
                        // to N again.
                        Answer("cal", false); Answer("cal_exp", false); Answer("Maintenance", false);
                        // For GMLD tools the certificate questions stay open; otherwise cert and
                        // cert_exp are forced to no and nen is stored as false without changing
                        // its displayed answer.
                        if (!Gmld) { Answer("cert", false); Answer("cert_exp", false); State("nen", false); }
                    }
                    else
                    {
                        if (previous)
                        {
                            // Leaving rework clears the values it forced, hides their follow-ups,
                            // and shows the default-tagged questions again.
                            Reset("cal", "cal_exp", "Maintenance", "cert", "cert_exp");
                            foreach (var k in new[] { "cal", "cal_exp", "Maintenance", "cert", "cert_exp", "nen" }) { State(k, null); }
                            Flip("cal_exp", false); Flip("maint", false); Flip("cert_exp", false);
                        }
                        Flip("default", true);
                    }
                    break;
                }
            case "damaged":
                // A late dependency change must not retain a hidden decision
                // branch below a damaged tool.
                if (Mode == "FULL" && V("trp") == false)
                    ResetNoTrpAfter(key);
                State(key, answer); State("packaging_damage_known", null);
                // In LIGHT mode a yes reuses the cal_exp question to ask about the packaging 12NC
                // in ZPACK.
                if (answer && Mode == "LIGHT")
                {
                    Q("cal_exp").Caption = "Does the TRP in ZPACK include the packaging 12NC?";
                    Reset("cal_exp"); Show(true, "cal_exp");
                }
                else { if (!answer && Mode == "LIGHT") Reset("cal_exp"); if (Mode == "LIGHT") Show(false, "cal_exp"); else RefreshNoTrp(); }
                break;
            case "incomplete":
                // In the FULL no-TRP flow everything after incomplete is cleared; elsewhere only
                // its component 12NC follow-up is cleared.
                if (Mode == "FULL" && V("trp") == false) ResetNoTrpAfter(key); else { State("component_12nc", null); Reset("component_12nc"); }
                State(key, answer);
                if (answer) Q("component_12nc").Caption = "Do the missing components have a known 12NC?";
                else { State("component_12nc", null); Reset("component_12nc"); Show(false, "component_12nc"); }
                // In the FULL no-TRP flow visibility comes from RefreshNoTrp; otherwise a yes
                // simply shows the component 12NC question.
                if (Mode == "FULL" && V("trp") == false) RefreshNoTrp(); else if (answer) Show(true, "component_12nc");
                break;
            case "missing":
                // In LIGHT mode this question asks about the packaging 12NC, so its answer is
                // stored as package_known.
                State(Mode == "LIGHT" ? "package_known" : key, answer); break;
            case "packaging":
                if (Mode == "LIGHT")
                {
                    // LIGHT asks whether a TRP exists: the answer goes to light_trp, while a no
                    // marks packaging as an issue and a yes leaves it unknown.
                    State("light_trp", answer); State("packaging", !answer ? true : null); State("package_known", null);
                    State("damaged", null); State("packaging_damage_known", null);
                    Reset("package_12nc", "damaged", "cal_exp"); Show(answer, "package_12nc");
                    Show(false, "missing", "damaged", "cal_exp");
                }
                else { State(key, !answer); State("package_known", null); Reset("package_12nc"); if (!answer) Q("package_12nc").Caption = "Do we have the packaging 12NC?"; Show(!answer, "package_12nc"); RefreshNoTrp(); }
                break;
            case "package_12nc":
                if (Mode == "LIGHT")
                {
                    // In LIGHT mode this asks whether packaging matches, so packaging is stored as
                    // the inverse and damaged is shown only on a match.
                    State("packaging", !answer); State("package_known", null); State("damaged", null); State("packaging_damage_known", null);
                    Reset("damaged", "cal_exp"); if (!answer) Reset("missing");
                    Show(false, "missing", "cal_exp");
                    Show(answer, "damaged");
                }
                else { ResetNoTrpAfter(key); State("package_known", answer); RefreshNoTrp(); }
                break;
            case "physical_trp" or "physical_match" or "comparison_info":
                // Changing any step of the no-TRP chain clears everything below it before the
                // chain is rebuilt.
                ResetNoTrpAfter(key);
                State(key, answer); RefreshNoTrp(); break;
            case "damage_12nc":
                State(key, answer); break;
            case "component_12nc":
                State(key, answer); RefreshNoTrp(); break;
            default: throw new ArgumentException("Unknown question: " + key);
        }
    }

    void ApplyMatrix()
    {
        // Returns early when the entry key is incomplete or gives the current mode, so captions
        // and resets happen only on a real mode change.
        if (EntryKey.Length == 0) return;
        // For example "NYN" (in scope, reticle, no MN) gives LIGHT, while "NNY" and "NNN" fall
        // through to FULL.
        var mode = EntryKey switch { "YYY" or "YYN" or "NYY" => "NONE", "YNY" or "YNN" or "NYN" => "LIGHT", _ => "FULL" };
        if (Mode == mode) return;
        // Captions go back to their defaults first, because LIGHT mode overrides several of them.
        Q("cal_exp").Caption = "Is the calibration expired or will it expire within 30 days?";
        Q("missing").Caption = "Does the MN mention missing components?";
        Q("damaged").Caption = "Tool has visible damages?";
        Q("mentioned").Caption = "Is damage mentioned in the MN?";
        Q("packaging").Caption = "Is packaging matching with TRP in ZPACK?";
        Q("package_12nc").Caption = "Does the missing or damaged packaging have a known 12NC?";
        Flip("package_12nc", false);
        State("light_trp", null);
        if (mode == "NONE") { Show(false, Full); Show(false, Light); }
        else if (mode == "LIGHT")
        {
            State("package_known", null); State("packaging_damage_known", null); State("packaging", null); State("damaged", null);
            // Both cal_exp and missing get the same caption because LIGHT mode reuses them for the
            // ZPACK 12NC question.
            Q("cal_exp").Caption = Q("missing").Caption = "Does the TRP in ZPACK include the packaging 12NC?";
            Q("damaged").Caption = "Does packaging have visible damage or is missing?";
            Q("mentioned").Caption = "Are there any issues mentioned in the MN?";
            Q("packaging").Caption = "Does it have TRP in ZPACK?";
            Q("package_12nc").Caption = "Does the packaging match with the TRP in ZPACK?";
            Show(false, Full); Show(true, Light); Show(false, "damaged", "cal_exp", "missing");
            if (Gmld) { Show(true, "incomplete"); Show(Yes("incomplete"), "component_12nc"); }
            else { State("incomplete", false); State("component_12nc", null); Reset("incomplete", "component_12nc"); Show(false, "incomplete", "component_12nc"); }
            State("missing", false); Reset("missing"); Show(Yes("MN"), "mentioned"); if (!Yes("MN")) State("mentioned", false);
            // Full-inspection states are forced to false so that no FULL rule in Finish fires in
            // LIGHT mode.
            foreach (var k in Full) State(k, false);
        }
        else
        {
            // FULL mode hides the conditional follow-ups until their parents are answered, and
            // clears and re-enables every full-inspection question.
            Show(true, Full); Show(true, Light); Show(false, "cal_exp", "Maintenance", "cert_exp", "nen_exp", "mentioned", "missing");
            foreach (var k in Full) { State(k, null); Reset(k); Q(k).Enabled = true; }
        }
        Mode = mode;
        Reorder();
    }

    /// <summary>
    /// A false argument hides both the base and conditional sets. A true argument shows the base
    /// set and brings back only those follow-ups whose parent is already yes.
    /// </summary>
    void SetAfterTrp(bool show)
    {
        Show(show, BaseAfterTrp);
        Show(false, Conditional);
        if (!show) return;
        if (Yes("cal")) Show(true, "cal_exp");
        if (Yes("cal") && Yes("cal_exp") && Plant.Equals("NL05", StringComparison.OrdinalIgnoreCase)) Show(true, "Maintenance");
        if (Yes("cert")) Show(true, "cert_exp");
        if (Yes("nen")) Show(true, "nen_exp");
        if (Yes("MN")) Show(true, "mentioned", "missing");
        if (Yes("incomplete")) Show(true, "component_12nc");
        // In FULL mode a true packaging state means a mismatch, so the 12NC question follows it.
        if (Yes("packaging")) { Q("package_12nc").Caption = "Do we have the packaging 12NC?"; Show(true, "package_12nc"); }
    }

    void ResetNoTrp()
    {
        foreach (var k in NoTrp)
        {
            // The package_12nc answer is kept under package_known, so that key is the one cleared.
            State(k == "package_12nc" ? "package_known" : k, null);
            Reset(k);
        }
    }

    /// <summary>
    /// Clears the questions below a no-TRP step, again using package_known for package_12nc; for
    /// example "damaged" clears incomplete, packaging, component_12nc and package_known, and an
    /// unlisted key clears nothing.
    /// </summary>
    void ResetNoTrpAfter(string parent)
    {
        var dependents = parent switch
        {
            "physical_trp" => new[] { "physical_match", "comparison_info", "damaged", "incomplete", "packaging", "component_12nc", "package_12nc" },
            "physical_match" or "comparison_info" => new[] { "damaged", "incomplete", "packaging", "component_12nc", "package_12nc" },
            "damaged" => new[] { "incomplete", "packaging", "component_12nc", "package_12nc" },
            "incomplete" => new[] { "packaging", "component_12nc", "package_12nc" },
            "packaging" => new[] { "package_12nc" },
            _ => Array.Empty<string>()
        };
        foreach (var k in dependents)
        {
            State(k == "package_12nc" ? "package_known" : k, null);
            Reset(k);
        }
    }

    void RefreshNoTrp()
    {
        // Acts only in FULL mode with trp explicitly answered no; an unknown trp leaves visibility
        // alone.
        if (Mode != "FULL" || V("trp") is not false) return;
        SetAfterTrp(false); Show(false, "physical_match", "comparison_info"); Show(true, "physical_trp");
        if (V("physical_trp") is null) return;
        // A physical TRP leads to the match question and a missing one to comparison_info. The
        // after-TRP questions appear only when that second answer is yes.
        if (Yes("physical_trp")) { Show(true, "physical_match"); if (!Yes("physical_match")) return; }
        else { Show(true, "comparison_info"); if (!Yes("comparison_info")) return; }
        SetAfterTrp(true);
    }

    void Reorder()
    {
        // Orders start at 420 in list position, or in LightOrder position in LIGHT mode; in LIGHT
        // mode only those listed keys get new values.
        if (Mode == "LIGHT") for (int i = 0; i < LightOrder.Length; i++) Q(LightOrder[i]).Order = 420 + i;
        else for (int i = 0; i < Questions.Count; i++) Questions[i].Order = 420 + i;
        // Packaging answers are a compact branch placed directly at the
        // position of the packaging gate.
        var packageOrder = Q("packaging").Order;
        // Questions after the gate move down by the number of packaging keys to make room. For
        // example, packaging at 424 puts the block at 424 to 430, and a question at 425 moves to
        // 432.
        foreach (var q in Questions.Where(q => !q.Key.StartsWith("pkg_") && q.Order > packageOrder)) q.Order += PackagingKeys.Length;
        for (int i = 0; i < PackagingKeys.Length; i++) Q(PackagingKeys[i]).Order = packageOrder + i;
        // When the damage 12NC follow-up is displayed, it is placed right after mentioned and
        // every later question moves down by one.
        if (Q("damage_12nc").Displayed)
        {
            var after = Q("mentioned").Order;
            foreach (var q in Questions.Where(q => q.Key != "damage_12nc" && q.Order > after)) q.Order++;
            Q("damage_12nc").Order = after + 1;
        }
    }

    /// <summary>
    /// One character per question in list order, 'H' for not displayed and the answer character
    /// otherwise, so the length is three plus the number of questions.
    /// </summary>
    public string Snapshot() => "R8:" + string.Concat(Questions.Select(q => q.Displayed ? q.Answer : 'H'));
    /// <summary>
    /// Accepts three prefixes with fixed lengths, so an "R8:" snapshot from Snapshot passes only
    /// when the list has 33 questions; every character after the prefix must be H, Y, N or U.
    /// </summary>
    public static bool ValidSnapshot(string snapshot) => (snapshot.StartsWith("R6:") && snapshot.Length == 28 || snapshot.StartsWith("R7:") && snapshot.Length == 29 || snapshot.StartsWith("R8:") && snapshot.Length == 36) && snapshot[3..].All(c => "HYNU".Contains(c));

    public void RestoreSnapshot(string snapshot)
    {
        if (!ValidSnapshot(snapshot)) throw new ArgumentException("Invalid checklist snapshot.");
        for (int i = 0; i < Questions.Count; i++)
        {
            // Older and shorter formats leave trailing questions without a character, and those
            // are treated as hidden.
            var q = Questions[i]; var c = i + 3 < snapshot.Length ? snapshot[i + 3] : 'H';
            // Every question is disabled, so Choose rejects any later answer even before ReadOnly
            // is checked.
            q.Visible = c != 'H'; q.Answer = c == 'H' ? 'U' : c; q.Enabled = false;
        }
        Reorder();
        ReadOnly = true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match returns, so moving a rule changes the result
    /// for every case it overlaps.
    /// </summary>
    public ChecklistResult Finish()
    {
        if (ReadOnly) throw new InvalidOperationException("Historical checklists are read-only.");
        // A reticle without SAP data needs the manual answers; their decision supplies the SLOC,
        // status and explanation.
        if (sap is null && Yes("reticle"))
        {
            if (manualReticle is null) throw new ChecklistIncompleteException("Complete the reticle MN and date questions.");
            var manual = manualReticle.Decide();
            return new("Reticle destination", manual.Explanation, "Manual MN and dates checked", manualReticle.HasMn ? "Update and print the existing MN" : "No MN required", manual.Sloc, manual.Status, manual.Explanation);
        }
        if (sap is not null && Yes("reticle"))
        {
            var decision = SapReticleRouting.Decide(sap);
            return new(
                "Reticle destination",
                decision.Explanation,
                "SAP MN and dates checked",
                sap.Notification is null ? "No MN required" : "Attach the existing MN to the box",
                decision.Sloc,
                decision.Status,
                decision.Explanation);
        }
        // A TRP mismatch ends the inspection before any other answer is checked.
        if (Mode == "FULL" && Yes("trp") && V("trp_match") == false) return Styled("Reason: Tool does not match with the TRP.\r\nInspection: Inspection stopped after the TRP mismatch.\r\nMN: Create an MN.\r\nSLOC: D010\r\nStatus: DEFA\r\nNext action: Create an MN and attach it to the tool.", "Tool does not match with the TRP");
        if (Mode == "FULL" && V("trp") == false)
        {
            // In the no-TRP flow the chosen physical or comparison path must be fully answered
            // before anything else is checked.
            if (V("physical_trp") is null || (Yes("physical_trp") && V("physical_match") is null) || (V("physical_trp") == false && V("comparison_info") is null)) throw new ChecklistIncompleteException("Please answer every visible question.");
            if (Yes("physical_trp") && V("physical_match") == false) return Styled("Reason: Physical TRP mismatch.\r\nInspection: Not required.\r\nMN: Create an MN.\r\nSLOC: D010\r\nStatus: DEFA\r\nNext action: Create an MN and attach it to the tool.", "Tool does not match the physical TRP");
            if (V("physical_trp") == false && V("comparison_info") == false) return Styled("Reason: No physical TRP or comparison information is available.\r\nInspection: Not possible.\r\nMN: Create an MN.\r\nSLOC: D010\r\nStatus: DEFA\r\nNext action: Create an MN and attach it to the tool.", "The tool cannot be inspected");
        }
        // Packaging is checked first so that a missing packaging choice gives its own message.
        ValidatePackaging();
        var noInspection = EntryKey is "YYY" or "YYN" or "NYY";
        // Entry keys that need no inspection skip the unanswered-question check, but every invalid
        // mark is still recalculated.
        foreach (var q in Questions) q.Invalid = !noInspection && q.Displayed && q.Answer == 'U';
        if (Questions.Any(q => q.Invalid)) throw new ChecklistIncompleteException("You did not select an option in each row");
        // The fixed entry-key results come next; "YNN" and "NYN" have no fixed result and fall
        // through to the inspection rules.
        if (EntryKey == "YYY") return Result("Tool must not be opened", "Out-of-scope reticle with a valid MN.", "Do not open", "Attach the existing MN to the box", "0005", "DEFA");
        if (EntryKey == "NYY") return Result("Tool must not be opened", "Reticle with a valid MN.", "Do not open", "Attach the existing MN to the box", "0005", "DEFA");
        if (EntryKey == "YYN") return Result("Tool can be booked directly", "Out-of-scope reticle without a valid MN.", "Not required", "No MN required", "0003", "USAB", "Apply the QC label before putaway");
        if (EntryKey == "YNY") return Result("Light inspection result", "Out-of-scope non-reticle with a valid MN.", "Light inspection completed", "Attach the existing MN to the box", "0005", "DEFA");
        // A GMLD rule for one material only, which applies when rework and certificate expiry are
        // yes and damage, incompleteness, packaging and MN are all no.
        if (Yes("u3_rework") && Yes("cert_exp") && Material.Equals("SERV.659.54671", StringComparison.OrdinalIgnoreCase) && V("damaged") == false && V("incomplete") == false && V("packaging") == false && V("MN") == false) return new("GMLD", "GMLD requires rework and certification.", "Inspection completed", "", "0005", "", "", false, true);
        // Damage in FULL mode outranks packaging and MN rules; a known damage 12NC routes to TFLJ
        // instead of 0005.
        if (Mode == "FULL" && Yes("damaged")) return Standard(Yes("damage_12nc") ? "TFLJ" : "0005", "The tool has a damaged component!", Yes("MN") ? "Update the MN. Mention the damaged component and any other issues.\r\nAttach MN to the box." : "Create an MN. Mention the damaged component and any other issues.\r\nAttach MN to the box.");
        // Packaging issues decide the result only when shown and not overridden by rework or an
        // issue mentioned in the MN.
        if (Q("pkg_ok").Displayed && PackagingIssues.Any(Yes) && !Yes("u3_rework") && !Yes("mentioned")) return PackagingResult();
        // With an existing MN the order is rework, damage or mentioned issue, then incompleteness
        // or packaging, and finally an MN with no identified issue.
        if (Yes("MN"))
        {
            ChecklistResult result;
            if (Yes("u3_rework")) result = Standard("0005", "The tool needs to be reworked!", "Update the MN. Mention other issues of the tool if necessary.\r\nAttach MN to the box.");
            else if ((Yes("damaged") && Mode != "LIGHT") || Yes("mentioned")) result = Standard(Yes("damaged") && Mode != "LIGHT" && Yes("damage_12nc") ? "TFLJ" : "0005", "The tool is damaged or incomplete!", "Update the MN.\r\nAttach MN to the box.");
            else if (Yes("incomplete") || Yes("missing") || Yes("packaging") || (Mode == "LIGHT" && Yes("damaged"))) result = Standard(KnownComponentOrPackaging ? "TFLJ" : "0005", Yes("packaging") ? "Packaging does not match the TRP" : "The tool is incomplete!", "Update the MN.\r\nAttach MN to the box.");
            else result = Styled(Note + "Based on your answers this tool has an MN but no missing component or damaged part. If you cannot identify the issue, please talk to your trainer.\r\nIf you find anything wrong book the tool to 0005\r\nAttach MN to the box.", "The tool has an MN but no damaged/missing part!");
            return result;
        }
        ChecklistResult noMnResult;
        // Without an MN, rework, damage, incompleteness and packaging come before the calibration,
        // certification, cleanroom and special-SLOC rules.
        if (Yes("u3_rework"))
        {
            if (Yes("incomplete")) noMnResult = Standard("0005", "The tool needs to be reworked!", "Create an MN.\r\nMention the missing item in the MN.\r\nAttach the MN to the box.");
            else if (Yes("damaged")) noMnResult = Standard("0005", "The tool is damaged and needs to be reworked!", "Create an MN.\r\nMention the damaged item in the MN.\r\nAttach the MN to the box.");
            else noMnResult = Standard("0005", "The tool needs to be reworked!", "Creat an MN.\r\nAttach MN to the box.");
        }
        else if (Yes("damaged")) noMnResult = Mode == "LIGHT" ? Standard(Yes("packaging_damage_known") ? "TFLJ" : "D010", "Packaging is missing/damaged!", Yes("packaging_damage_known") ? "Create an MN.\r\nAttach MN to the box." : "Create an MN.\r\nCreate an MN and attach it to the tool.") : Standard(Yes("damage_12nc") ? "TFLJ" : "0005", "The tool is damaged or incomplete!", "Create an MN.\r\nAttach MN to the box.");
        else if (Yes("incomplete")) noMnResult = Standard(KnownComponentOrPackaging ? "TFLJ" : "0005", Yes("packaging") ? "Packaging does not match the TRP" : "The tool is incomplete!", "Create an MN.\r\nAttach MN to the box.");
        else if (Yes("packaging")) noMnResult = Standard(Yes("package_known") ? "TFLJ" : "D010", "Packaging is missing/damaged!", Yes("package_known") ? "Create an MN.\r\nAttach MN to the box." : "Create an MN.\r\nCreate an MN and attach it to the tool.");
        else if (Yes("cal_exp") && Yes("cert_exp")) noMnResult = Result("Tool needs Certification and Calibration", "The tool requires both certification and calibration.", "Certification must be processed first", "No MN required", "TCER", "CERT/CTRL", "Tool that requires both certification and calibration needs to be processed for certification first.");
        else if (Yes("cal") && Yes("cal_exp") && (Plant.ToUpperInvariant() is "NL10" or "NL05")) noMnResult = Plant.Equals("NL05", StringComparison.OrdinalIgnoreCase) && Yes("Maintenance") ? Styled(Note + "Send the tool to sloc TCAL\r\nSTATUS: CLBR\r\nPutaway is needed.", "This tool needs to be calibrated.") : Styled(Note + "Send the tool to sloc TCAL\r\nSTATUS: CLBR\r\nNo MN is needed.\r\nMake sure packaging is the right one", "Needs to be calibrated!");
        else if ((Yes("cert") || Yes("nen")) && (Yes("cert_exp") || Yes("nen_exp")) && Material.Equals("SERV.502.17157", StringComparison.OrdinalIgnoreCase)) noMnResult = Styled(Note + "Send the tool to sloc 0005   Status: DEFA\r\nSTATUS: CERT/CTRL\r\nUpdate the MN or create a new one with information:\r\n'Tool needs to be certified by BKL.'", "Needs to be certified by BKL!");
        else if ((Yes("cert") || Yes("nen")) && (Yes("cert_exp") || Yes("nen_exp")) && (Plant.ToUpperInvariant() is "NL10" or "NL05")) noMnResult = Styled(Note + "Send the tool to sloc TCER\r\n" + (Plant.Equals("NL10", StringComparison.OrdinalIgnoreCase) ? "ZBIN the tool." : "ZBIN the tool") + "\r\nSTATUS: CERT/CTRL", Plant.Equals("NL10", StringComparison.OrdinalIgnoreCase) ? "This tool needs to be certified!" : "Needs to be certified!") with { ShowCertificationPicture = true };
        else if (Yes("cleanroom") && Yes("hierarchy") || Yes("cg")) noMnResult = Styled(Note + "Send the tool to sloc 3003\r\nStatus: USAB & CONT", "Inspection result");
        else if (!string.IsNullOrEmpty(SpecialSloc)) noMnResult = Styled(Note + "Send the tool to sloc " + SpecialSloc + "!", "Validation Form");
        else noMnResult = Result("Inspection completed", "The tool can continue.", "Inspection completed", "No MN required", "0003", "USAB", "Apply the QC label before putaway");
        // A tool inspected without a TRP in ZPACK is not a pure book-directly case.
        if (noMnResult.Sloc == "0003" && Mode == "FULL" && V("trp") == false && (Yes("physical_trp") && Yes("physical_match") || V("physical_trp") == false && Yes("comparison_info"))) noMnResult = Result("Create the TRP in ZPACK", "The tool passed inspection using the available comparison source, but no TRP exists in ZPACK.", "Inspection completed", "Create an MN", "TRPC", "DEFA", "Create an MN and send the tool to TRPC so the TRP can be created in ZPACK");
        return noMnResult;
    }

    /// <summary>
    /// True when every issue found has a known 12NC through one of three routes: LIGHT packaging
    /// damage, packaging mismatch, or missing components.
    /// </summary>
    bool KnownComponentOrPackaging => Mode == "LIGHT" && Yes("damaged") && Yes("packaging_damage_known") || Yes("packaging") && Yes("package_known") || Yes("incomplete") && Yes("component_12nc");
    void AnswerPackaging(string key, bool answer)
    {
        // Invalid marks are cleared on the whole packaging block, since any one answer may settle
        // the validation.
        foreach (var other in PackagingKeys) Q(other).Invalid = false;
        State(key, answer);
        // The OK option and the issue options exclude each other; "_known" answers are left as
        // they are and are hidden later by RefreshPackaging if their issue is no longer yes.
        if (key == "pkg_ok" && answer)
        {
            // Confirmed equal to the TRP: clear stale issue branches.
            foreach (var issue in PackagingIssues) { State(issue, false); Q(issue).Answer = 'N'; }
        }
        else if (PackagingIssues.Contains(key) && answer)
        {
            State("pkg_ok", false); Q("pkg_ok").Answer = 'N';
        }
    }

    void RefreshPackaging()
    {
        // The packaging block opens only for non-reticle tools in LIGHT mode, or in FULL mode
        // after a confirmed TRP match or a successful physical or comparison check.
        bool previous = EntryKey.Length == 3 && !Yes("reticle") && (Mode == "LIGHT" || Mode == "FULL" && (V("trp") == false ? (Yes("physical_trp") ? Yes("physical_match") : V("physical_trp") == false && Yes("comparison_info")) : Yes("trp") && Yes("trp_match")));
        // The older packaging questions are hidden because the pkg_ block replaces them at the
        // same position.
        Show(false, "packaging", "package_12nc");
        if (Mode == "LIGHT") { Show(false, "damaged", "cal_exp", "missing"); State("damaged", false); State("cal_exp", false); State("missing", false); }
        // Every displayed question ordered before the packaging gate must also be answered; the
        // gate's order is still used after the gate is hidden.
        previous &= Questions.Where(q => q.Displayed && !q.Key.StartsWith("pkg_") && q.Order < Q("packaging").Order).All(q => q.Answer != 'U');
        foreach (var key in PackagingKeys)
        {
            // A "_known" key is shown only when its issue is yes, found by cutting the suffix, so
            // "pkg_damaged_known" depends on "pkg_damaged".
            var q = Q(key); q.Visible = previous && (!key.EndsWith("_known") || Yes(key[..^6]));
            if (!q.Visible) { State(key, null); q.Answer = 'U'; q.Invalid = false; }
            else if (IsPackagingOption(key) && q.Answer == 'U') { State(key, false); q.Answer = 'N'; }
        }
        // The derived packaging and package_known states are rebuilt from the block, and
        // package_known requires every selected issue to have its known answer yes.
        State("packaging", previous && PackagingIssues.Any(Yes));
        State("package_known", previous && PackagingIssues.Any(Yes) && PackagingIssues.Where(Yes).All(k => Yes(k + "_known")));
    }
    void ValidatePackaging()
    {
        // Passes when the block is hidden or any option is yes; otherwise the four options are
        // marked invalid and an exception is thrown.
        if (!Q("pkg_ok").Displayed || Yes("pkg_ok") || PackagingIssues.Any(Yes)) return;
        foreach (var key in PackagingKeys.Where(IsPackagingOption)) Q(key).Invalid = true;
        throw new ChecklistIncompleteException("Select the condition of the required packaging.");
    }
    ChecklistResult PackagingResult()
    {
        var issues = PackagingIssues.Where(Yes).ToArray(); var known = issues.All(k => Yes(k + "_known"));
        // All issues known gives TFLJ; otherwise several issues or no MN gives D010, so a single
        // unknown issue on a tool with an MN gives 0005.
        var sloc = known ? "TFLJ" : issues.Length > 1 || !Yes("MN") ? "D010" : "0005";
        // Issue captions are lower-cased and joined, for example "Packaging: a, b." for two
        // selected issues.
        var caption = "Packaging: " + string.Join(", ", issues.Select(k => Q(k).Caption.ToLowerInvariant())) + ".";
        return Standard(sloc, caption, (Yes("MN") ? "Update the existing MN." : "Create an MN.") + "\r\nRecord all packaging issues in the MN.\r\nAttach the MN to the tool.");
    }
    public static bool IsPackagingOption(string key) => key is "pkg_ok" or "pkg_damaged" or "pkg_missing" or "pkg_incorrect";

    /// <summary>
    /// Prefix with reason and inspection level for the given entry key; keys not listed get an
    /// empty prefix.
    /// </summary>
    string Note => EntryKey switch { "YNY" => "Reason: Out-of-scope non-reticle with a valid MN.\r\nInspection: Light inspection.\r\n\r\n", "YNN" => "Reason: Out-of-scope non-reticle without a valid MN.\r\nInspection: Light inspection.\r\n\r\n", "NYN" => "Reason: Reticle without a valid MN.\r\nInspection: Light inspection.\r\n\r\n", "NNY" => "Reason: In-scope non-reticle with a valid MN.\r\nInspection: Full inspection.\r\n\r\n", "NNN" => "Reason: In-scope non-reticle without a valid MN.\r\nInspection: Full inspection.\r\n\r\n", _ => "" };
    /// <summary>
    /// Builds a prompt containing the SLOC and DEFA status, which Styled then parses back into the
    /// result fields.
    /// </summary>
    ChecklistResult Standard(string sloc, string title, string instructions) => Styled(Note + "Send the tool to sloc " + sloc + "   Status: DEFA\r\n" + instructions, title);
    ChecklistResult Result(string title, string reason, string inspection, string mn, string sloc, string status, string next = "")
    {
        // Unless the MN text says no MN is needed, the next action is replaced: "Update existing
        // MN" when an MN exists, the attach-to-tool text for D010, and "Create an MN" otherwise.
        if (!mn.Contains("No MN required", StringComparison.OrdinalIgnoreCase) && !mn.Contains("Not required", StringComparison.OrdinalIgnoreCase))
            next = Yes("MN") ? "Update existing MN" : sloc.Trim().Equals("D010", StringComparison.OrdinalIgnoreCase) ? "Create an MN and attach it to the tool" : "Create an MN";
        // The final flag is true when the MN text asks for a new MN or the next action updates an
        // existing one.
        return new(title, reason, inspection, mn, sloc, status, next, mn.Contains("Create an MN", StringComparison.OrdinalIgnoreCase) || next.Contains("Update existing MN", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Splits a free-text prompt into result fields and takes the reason, inspection and status
    /// from the first line holding each label. For example, "Send the tool to sloc 0005   Status:
    /// DEFA" gives SLOC "0005" and status "DEFA".
    /// </summary>
    ChecklistResult Styled(string prompt, string title)
    {
        var lines = prompt.Replace("\r", "").Split('\n').Select(s => s.Trim()).ToArray(); bool Has(string text) => prompt.Contains(text, StringComparison.OrdinalIgnoreCase);
        string Prefix(string prefix) { var line = lines.FirstOrDefault(s => s.Contains(prefix, StringComparison.OrdinalIgnoreCase)); return line is null ? "" : line[(line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) + prefix.Length)..].Trim(); }
        // The regex takes the first word after "sloc" or "book the tool to", skipping any
        // non-alphanumeric characters, and upper-cases it; no match gives an empty SLOC.
        var sloc = System.Text.RegularExpressions.Regex.Match(prompt, @"(?:sloc|book the tool to)[^a-z0-9]*([a-z0-9_-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value.ToUpperInvariant();
        // MN phrases are tested in priority order, so a prompt that mentions both updating and
        // creating an MN is classed as an update.
        var mn = Has("No MN is needed") || Has("No MN needs") ? "No MN required" : Has("Update") && Has("MN") ? "Update the MN" : (Has("Create") || Has("Creat an MN")) && Has("MN") ? "Create an MN" : Has("Attach MN") || Has("Attach the MN") ? "Attach the MN to the box" : "Not required";
        // The remaining lines become the next action after dropping labelled lines and lines that
        // only send or book the tool to a SLOC.
        var next = string.Join("\r\n", lines.Where(s => s.Length > 0 && !new[] { "Reason:", "Inspection:", "Status:", "SLoc:" }.Any(p => s.StartsWith(p, StringComparison.OrdinalIgnoreCase)) && !s.Contains("Send the tool to sloc", StringComparison.OrdinalIgnoreCase) && !s.Contains("book it to SLOC", StringComparison.OrdinalIgnoreCase)));
        return Result(title, Prefix("Reason:") is { Length: > 0 } reason ? reason : title, Prefix("Inspection:") is { Length: > 0 } inspection ? inspection : "Inspection completed", mn, sloc, Prefix("Status:"), next);
    }
}
