/*
 * Turns material, plant and storage-location strings into a default route and derives every
 * inspector-facing text on read from Material and Sloc. Resolve may replace Sloc with a reticle
 * decision, after which all texts reflect the new Sloc.
 */
namespace MitaVio.Core;
public sealed record FrtDefaultRoute(string Material,string Plant,string Sloc){
 /// <summary>
 /// SafetyText matches the text quoted in step 2 of the safety Notice, so a change to one should be
 /// made to both.
 /// </summary>
 public const string ReticleText="Field returned Reticle must be shipped back to supplier. Inspection in Weert is not possible due to the criticality and sensitivity of the tool. (procedure agreement for FRT reticles)",SafetyText="Defect tool because of safety issue. For more details, please contact tool-maintenance@support.example.";
 /// <summary>
 /// Resolve sets this together with the decided Sloc; a route from FromCatalog leaves it null.
 /// </summary>
 public SapReticleDecision? SapDecision{get;init;}
 /// <summary>
 /// Returns the catalog route unchanged when it is null, needs no valid MN, or neither source is
 /// given; otherwise sap takes precedence over manual, and the decision's Sloc replaces the
 /// original one.
 /// </summary>
 public static FrtDefaultRoute? Resolve(string? material,string? plant,string? sloc,SapFrtData? sap,ManualReticleAnswers? manual=null){var route=FromCatalog(material,plant,sloc);if(route is null||!route.AskValidMn||sap is null&&manual is null)return route;var decision=sap is null?manual!.Decide():SapReticleRouting.Decide(sap);return route with{Sloc=decision.Sloc,SapDecision=decision};}
 public bool IsSafetyTool=>Material.Equals("SERV.477.69004",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Parses as !IsSafetyTool &amp;&amp; (Sloc is "0005" or "TRPC"); the Sloc match is
 /// case-sensitive, unlike the material check, so "trpc" does not ask for a valid MN.
 /// </summary>
 public bool AskValidMn=>!IsSafetyTool&&Sloc is "0005" or "TRPC";
 public string MnText=>IsSafetyTool?SafetyText:AskValidMn?ReticleText:"";
 public string MnShortText=>IsSafetyTool?"Defect tool because of safety issue":AskValidMn?"Reticle - Shipment to supplier required":"";
 /// <summary>
 /// For a non-safety route with Material "X" and Sloc "CR01" this yields the line "This 12NC (X)
 /// must to be booked to SLOC CR01 per default." followed by the checklist line.
 /// </summary>
 public string Notice=>IsSafetyTool?"This inspection is a bit different! Please follow instructions below:"+Environment.NewLine+Environment.NewLine+"1) There is no need for physical inspection. Only check the serial number in the papers and in the physical tool; If packaging is damaged, it can be replaced."+Environment.NewLine+Environment.NewLine+"2) MN needs to be created or updated with exactly the same text below:"+Environment.NewLine+Environment.NewLine+"'Defect tool because of safety issue. For more details, please contact tool-maintenance@support.example.'"+Environment.NewLine+Environment.NewLine+"3) If tool is incomplete, mention it in the MN."+Environment.NewLine+Environment.NewLine+"4) Tool needs to be booked to 0005"+Environment.NewLine+Environment.NewLine+"5) Repacking is not necessary.":$"This 12NC ({Material}) must to be booked to SLOC {Sloc} per default.{Environment.NewLine}The checklist doesn't need to be filled.";
 public string AdditionalInstruction=>Sloc=="CR01"&&!IsSafetyTool?"Give the tool to Sam."+Environment.NewLine+"ZBIN it to TJ-10-05, put away form is not required.":"";
 /// <summary>
 /// The safety check comes first, so a safety tool on "0005" still gets the safety note rather than
 /// the reticle one.
 /// </summary>
 public string Notes=>IsSafetyTool?"Booked to default SLOC without an inspection on request of Tom.":Sloc is "0005" or "TRPC"?"Booked to default SLOC without an inspection on request of Lisa Bakker.":Sloc=="CR01"?"POSO":"";
 /// <summary>
 /// Any null or empty input yields null; whitespace-only values are not rejected.
 /// </summary>
 public static FrtDefaultRoute? FromCatalog(string? material,string? plant,string? sloc)=>string.IsNullOrEmpty(material)||string.IsNullOrEmpty(plant)||string.IsNullOrEmpty(sloc)?null:new(material,plant,sloc);}
