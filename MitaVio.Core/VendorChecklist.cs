/*
 * Holds a vendor inspection checklist and turns its answers into a VendorResult that tells the
 * host where to send the tool and which actions to offer. Choose and ChoosePrr record answers and
 * update the visibility flags the host reads. MissingAnswers gates Finish, which applies
 * fixed-priority rules and may call back once for one extra question. ChooseTrpPrompt runs a
 * separate question flow through a callback and writes some answers and the PRR result back as it
 * goes. VendorSnapshot rebuilds a checklist from a stored string by replaying Choose and
 * ChoosePrr.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaVio.Core;

/// <summary>Outcome, visible text and whether vendor controls may exit while this result is showing.</summary>
public sealed record VendorResult(string Heading,string Message,string? Sloc,bool GenerateMn=false,bool PrintRepairForm=false,bool ScanDocuments=false,bool CertificationPicture=false,bool StayOpen=false,VendorSeverity Severity=VendorSeverity.Information);

/// <summary>Portable vendor decision rules, independent of Win32/VBScript APIs.</summary>
public sealed class VendorChecklist
{
    /// <summary>
    /// Null means not chosen, and MissingAnswers needs only one of the three to be non-null.
    /// </summary>
    public bool? Ok{get;private set;}public bool? Nok{get;private set;}public bool? Nff{get;private set;}
    public string SelectedPrr{get;private set;}="";
    /// <summary>
    /// Null marks an unanswered question, and VendorSnapshot reads its Y/N/U characters in the
    /// order of these keys.
    /// </summary>
    public Dictionary<string,bool?> Answers{get;}=new Dictionary<string,bool?>{
        ["wrong_12nc"]=null,["u3"]=null,["zmec_info"]=null,["damages"]=null,["missing"]=null,["packaging"]=null,["clbr"]=null,["cert"]=null,["doc"]=null,["cleanroom"]=null};
    public bool MainQuestionsVisible{get;private set;}=true;public bool DocumentsVisible{get;private set;}
    /// <summary>True once after a yes/no change requires the host to restore document-button styling.</summary>
    public bool DocumentButtonsReset{get;private set;}

    /// <summary>
    /// OK and NOK clear each other and NFF, but NFF only sets Nff and leaves Ok/Nok as they were.
    /// Finish checks Nff before Ok, so NFF wins while it is the chosen PRR.
    /// </summary>
    public void ChoosePrr(string value)
    {
        switch(value){
            case "OK":Ok=true;Nok=false;Nff=false;break;
            case "NOK":Ok=false;Nok=true;Nff=false;break;
            case "NFF":Nff=true;break;
            default:throw new ArgumentException("Choose OK, NOK or NFF.");
        }
        // An unknown value throws before SelectedPrr changes.
        SelectedPrr=value;
    }

    /// <summary>Stores a confirmation choice. The UI may show a podium here; rules below use only these values.</summary>
    public void Choose(string key,bool value)
    {
        if(!Answers.ContainsKey(key))throw new ArgumentException("Unknown vendor question.");
        Answers[key]=value;
        // A yes on clbr or cert shows the documents row, while a no hides it and clears doc only
        // when both are no. So clbr yes followed by cert no keeps the row visible.
        if(key is "clbr" or "cert")
        {
            if(value)DocumentsVisible=true;else
            {
                DocumentButtonsReset=true;
                if(Answers["clbr"]==false && Answers["cert"]==false){DocumentsVisible=false;Answers["doc"]=null;}
            }
        }
        // Only answering doc clears the reset flag.
        if(key=="doc")DocumentButtonsReset=false;
    }
    public IReadOnlyList<string> MissingAnswers()
    {
        // doc is skipped here and is required below only when clbr or cert is yes; with everything
        // else answered and clbr yes, the result is just "doc".
        var missing=Answers.Where(p=>p.Key!="doc" && p.Value==null).Select(p=>p.Key).ToList();
        if((Answers["clbr"]==true || Answers["cert"]==true) && Answers["doc"]==null) missing.Add("doc");
        // "PRR" is not an Answers key, and it is reported only while none of Ok, Nok and Nff is
        // set.
        if(Ok==null && Nok==null && Nff==null) missing.Add("PRR");
        return missing;
    }

    /// <summary>
    /// Every defect asks for an MN, a repair form and scanning. Only certification defects add the
    /// certification picture and Critical severity; the rest are Warning.
    /// </summary>
    static VendorResult Defect(string heading,string sloc,bool certification=false)=>new(heading,$"Send the tool to sloc {sloc}    Status: DEFA.\nClose the MN and create a new one.\nAttach MN to the box.",sloc,true,true,true,certification,false,certification?VendorSeverity.Critical:VendorSeverity.Warning);

    /// <summary>Applies the legacy VBScript order and confirmation rules. Throws if any answer is missing.</summary>
    public VendorResult Finish(Func<string,bool> ask)
    {
        // Rules are tried from top to bottom and the first hit returns, so wrong_12nc yes wins
        // even over NFF, and ask is called at most once.
        if(MissingAnswers().Count!=0)throw new InvalidOperationException("You did not select an option in each row");
        if(Answers["wrong_12nc"]==true)return Defect("Wrong 12NC or empty packaging.","D010");
        if(Nff==true)return new("Not Fault Found.","PRR result is No Fault Found. Please go to the Team Leader for further instructions.",null,StayOpen:true);
        // Reached only when NFF is not set, so a NOK choice lands here.
        if(Ok==false)return Defect("Repair not expected.","DMRP");
        if(Answers["u3"]==true)return Defect("NPI (Modifications).","DMRP");
        if(Answers["damages"]==true)return Defect("Repair not expected.","DMRP");
        // The callback's answer picks the sloc: yes gives TFLJ and no gives DMRP.
        if(Answers["missing"]==true)return Defect("Missing components.",ask("Missing components with known 12NC?") ? "TFLJ":"DMRP");
        if(Answers["packaging"]==true)return Defect("Missing/damaged packaging.",ask("Missing/damaged packaging with known 12NC?") ? "TFLJ":"D010");
        // A doc answer of no matters only when the matching row is yes; with clbr and cert both
        // yes and doc no, the calibration result comes first.
        if(Answers["clbr"]==true && Answers["doc"]==false)return Defect("Missing calibration documents/tags.","DMRP");
        if(Answers["cert"]==true && Answers["doc"]==false)return Defect("Missing certification documents/tags.","DMRP",true);
        // A yes yields a result with empty text and no sloc that only prints the repair form and
        // scans documents, while a no sends the tool to 3003 as contaminated.
        if(Answers["cleanroom"]==true)return ask("Is it a Reticle or a NEFAB Delivery?") ? new("","",null,GenerateMn:false,PrintRepairForm:true,ScanDocuments:true,CertificationPicture:false,StayOpen:false,VendorSeverity.Information) : new("Good NXE, NXT, or EUV tool","Send the tool to sloc 3003.\nClose the MN.\nSTATUS: CONTAMINATED","3003",false,true,true,false,false,VendorSeverity.Warning);
        // Reached only when no rule above fired, giving sloc 0003 and no new MN.
        return new("Good tool","Send the tool to sloc 0003.\nClose the MN.","0003",false,true,true,false,false,VendorSeverity.Warning);
    }

    /// <summary>Implements the legacy TRP branch, including explicit relevance of every answer.</summary>
    public VendorResult ChooseTrp(bool available,Func<string,bool?> ask)=>ChooseTrpPrompt(available,prompt=>ask(prompt.Question));

    /// <summary>Same TRP rules, but every prompt names which proofs are under examination.</summary>
    public VendorResult ChooseTrpPrompt(bool available,Func<VendorPrompt,bool?> showPrompt)
    {
        // Stays null until the physical TRP question is answered, so earlier prompts carry null
        // and later ones carry that answer.
        bool? physicalContext=null;
        bool? ask(string question)=>showPrompt(VendorPrompt.ForTrp(question,physicalContext));
        // Questions asked through Yes cannot be skipped; only the two entry questions, asked
        // through ask, accept null.
        bool Yes(string question){var value=ask(question);if(value is null)throw new InvalidOperationException("This question requires Yes or No.");return value.Value;}
        // Records the answer in Ok before returning it.
        bool Prr(){var value=Yes("Does PRR indicate OK?");Ok=value;return value;}
        DocumentsVisible=available&&(Answers["clbr"]==true||Answers["cert"]==true);
        if(available)
        {
            // With TRP available, zmec_info is marked yes without asking.
            MainQuestionsVisible=true;Answers["zmec_info"]=true;
            var match=ask("Is tool matching with TRP in ZPACK?");
            // A skipped match question clears cleanroom and the PRR text, raises the reset flag
            // and gives no result.
            if(match is null){Answers["cleanroom"]=null;SelectedPrr="";DocumentButtonsReset=true;return null;}
            // Answers are kept and the questionnaire stays open.
            if(match.Value)return new("Continue","Attach the printed TRP to the tool\nContinue the questionnaire.",null,StayOpen:true);
            MainQuestionsVisible=DocumentsVisible=false;
            return new("Tool does not match with the TRP","Attach the printed TRP to the tool.\nCreate the MN about the mismatch.\nSlOC: 0005.","0005",true,false,false,false,false,VendorSeverity.Critical);
        }
        // Without TRP, every answer and all PRR flags are wiped first, and the paths below refill
        // only damages, missing, packaging and Ok.
        MainQuestionsVisible=false;Nff=Nok=Ok=null;SelectedPrr="";foreach(var id in Answers.Keys.ToArray())Answers[id]=null;
        var physical=ask("Is there Physical TRP?");
        physicalContext=physical;
        // A skipped physical question marks zmec_info no and shows the main questions again, with
        // the answers still cleared.
        if(physical is null){Answers["zmec_info"]=false;MainQuestionsVisible=true;DocumentButtonsReset=true;return null;}
        if(physical.Value)
        {
            // Each check below returns at its first yes or NOK, so later questions are never
            // asked; a PRR NOK, for instance, skips the damage question and gives DMRP.
            if(!Yes("Is tool matching with Physical TRP")) return new("Tool does not match with Physical TRP","Create an MN: missmatch with physical TRP\nCreate a ticket (to quality), for TRP review. Attach all the documents to the box\nSlOC: TRPC","TRPC",true,false,false,false,false,VendorSeverity.Critical);
            bool prrOk=Yes("Does the PRR indicate OK?");
            Ok=prrOk;
            if(!prrOk)return MnResult("PRR is NOK!","DMRP");
            if(Yes("Does tool have visible damage?")){Answers["damages"]=true;return MnResult("Tool is damaged","0005");}
            // An incomplete tool whose known part can easily be added gives TFLJ; otherwise it
            // gives 0005.
            if(Yes("Is tool incomplete?")){Answers["missing"]=true;return MnResult("Tool is incomplete",Yes("Known 12NC and missing part can be easily added to the tool?")?"TFLJ":"0005");}
            if(Yes("Special package is incomplete, missing or damaged?")){Answers["packaging"]=true;return MnResult("Tool is incomplete",Yes("Known 12NC?")?"TFLJ":"D010");}
            return new("Tool does match with Physical TRP","'tool is OK, TRP needs to be uploaded to ZPACK after review'\nCreate a ticket (to quality)\nSlOC: TRPC.\nPlease attach all the documents to the box. No need for new packaging","TRPC",false,false,false,false,false,VendorSeverity.Critical);
        }
        // On this path, PRR is asked through Prr only once a problem is found. OK gives 0005, or
        // TFLJ for a known 12NC, while NOK gives DMRP whatever else was answered.
        if(!Yes("Is there information to compare with?"))return MnResult("No information available for the tool in ZPACK/ZMEC/TC",Prr()?"0005":"DMRP","Close the MN. Create another MN: 'tool is not inspectable'");
        if(Yes("Does tool have visable damage?")){Answers["damages"]=true;return MnResult("Tool is damaged",Prr()?"0005":"DMRP");}
        // The 12NC question is asked before PRR, so it is answered even when a PRR NOK then leads
        // to DMRP.
        if(Yes("Is tool incomplete?")){bool known=Yes("Known 12NC?");Answers["missing"]=true;return MnResult("Tool is incomplete",Prr()?(known?"TFLJ":"0005"):"DMRP");}
        if(Yes("Special package is incomplete, missing or damaged?")){Answers["packaging"]=true;bool known=Yes("Known 12NC for the package?");return MnResult("Special package situation",Prr()?(known?"TFLJ":"D010"):"DMRP");}
        // This PRR question uses Yes rather than Prr, so Ok stays null on this path.
        if(!Yes("Does PRR indicate OK?"))return MnResult("Special package situation, PRR is NOK!","DMRP","Close the MN. Create another MN: PRR is NOK! Also mention the TRP problem.");
        return new("Tool is OK but there is no TRP","No MN needs to be created. Status remains the same.\nSloc: TRPC\nPlease attach all the documents to the box. No need for new repacking.","TRPC",false,false,false,false,false,VendorSeverity.Critical);
    }
    /// <summary>
    /// Sets MN, repair form and scan with Critical severity, and the message is the issue text
    /// followed by a sloc line.
    /// </summary>
    internal static VendorResult MnResult(string heading,string sloc,string issue="Close the MN. Create another MN")=>new(heading,issue+"\nSloc: "+sloc,sloc,true,true,true,false,false,VendorSeverity.Critical);
}

/// <summary>
/// VendorResult defaults to Information.
/// </summary>
public enum VendorSeverity { Information, Warning, Critical }

/// <summary>One TRP question and the physical-TRP answer it is asked under (null until that question is answered).</summary>
public sealed record VendorPrompt(string Question,bool? PhysicalTrp)
{
    public static VendorPrompt ForTrp(string question,bool? physicalTrp)=>new(question,physicalTrp);
}

/// <summary>Stored vendor checklist: the answers in Answers order as Y, N or U (not answered), then ";" and the PRR choice, e.g. "NNYNNNNNNY;OK".</summary>
public static class VendorSnapshot
{
    public static VendorChecklist Decode(string snapshot)
    {
        // Keys come from a fresh checklist, so positions follow the Answers order. Replaying in
        // that order sets doc after clbr and cert, so "NNY" in those three places ends with the
        // documents hidden but doc still yes.
        var checklist=new VendorChecklist();var keys=checklist.Answers.Keys.ToArray();var parts=snapshot.Split(';');
        // Exactly one ";" is allowed, the answer part needs one character per key (ten), and PRR
        // must be empty or OK, NOK or NFF.
        if(parts.Length!=2||parts[0].Length!=keys.Length||parts[0].Any(c=>c is not('Y' or 'N' or 'U'))||parts[1] is not("" or "OK" or "NOK" or "NFF"))throw new InvalidOperationException("Unrecognized vendor checklist snapshot.");
        // Answers are replayed through Choose so the document rows follow the same rules as live input.
        for(var i=0;i<keys.Length;i++)if(parts[0][i]!='U')checklist.Choose(keys[i],parts[0][i]=='Y');
        // An empty PRR leaves all three flags null, so MissingAnswers will list "PRR".
        if(parts[1].Length>0)checklist.ChoosePrr(parts[1]);
        return checklist;
    }
}
