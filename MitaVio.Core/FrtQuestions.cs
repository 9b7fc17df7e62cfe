/*
 * Defines a fixed checklist of 33 questions, each built from a key, a prompt, a space-separated
 * tag string, a flag and a position. All thirteen flagged questions have tags that do not start
 * with "inv", and every "inv" question is unflagged. The packaging entries pkg_ok through
 * pkg_incorrect_known, like out_of_scope and reticle, carry an empty tag string.
 */
namespace MitaVio.Core;
/// <summary>
/// Each call builds a new list from the collection expression, so a caller may change its copy
/// without affecting later calls. The last argument equals each entry's index, from 0 to 32, so
/// inserting a question shifts the numbers of those after it. Keys are not uniformly lower-case
/// ("MN", "Maintenance"), so copy them exactly when referring to a question.
/// </summary>
public static class FrtQuestions { public static List<ChecklistQuestion> Create()=>
[
new("out_of_scope","Is the tool Out of Scope?","",true,0),
new("reticle","Is it a Reticle?","",true,1),
new("MN","Tool has a valid MN?","default all",true,2),
new("trp","Does it have TRP on ZPACK?","cal",true,3),
new("trp_match","Is the tool matching with TRP in ZPACK?","inv trp_match all u3",false,4),
new("physical_trp","Is there a physical TRP?","inv no_trp physical_trp",false,5),
new("physical_match","Does the tool match the physical TRP?","inv no_trp physical_match",false,6),
new("comparison_info","Is there information available to compare the tool with?","inv no_trp comparison_info",false,7),
new("cg","Does the tool have CG 1, 2, or 3 in ZPACK?","default all",true,8),
new("u3_rework","Does it need to be reworked (U3/U4)?","cal default all",true,9),
new("cal","Is it a calibration tool?","cal default all u3",true,10),
new("cal_exp","Is the calibration expired or will it expire within 30 days?","inv cal_exp all u3",false,11),
new("Maintenance","Is the Maintenance Plant NL05?","inv maint u3",false,12),
new("cert","Is it a certification tool?","cert default all u3 gmldcert",true,13),
new("cert_exp","Is the Certification expired or will it expire within 30 days?","inv cert_exp all u3",false,14),
new("nen","Is it a NEN tool?","default all u3 gmldcert",true,15),
new("nen_exp","Is the NEN certification expired or will it expire within 30 days?","inv nen_exp all u3",false,16),
new("damaged","Tool has visible damages?","default all",true,17),
new("mentioned","Is damage mentioned in the MN?","inv dam_mn all",false,18),
new("incomplete","Tool is Incomplete?","default all",true,19),
new("component_12nc","Does the missing component have a known 12NC and can it be easily added?","inv no_trp component_12nc",false,20),
new("missing","Missing components mentioned in the MN?","inv inc_mn all",false,21),
new("packaging","Is packaging matching with TRP in ZPACK?","default all",true,22),
new("package_12nc","Does the missing or damaged packaging have a known 12NC?","inv no_trp package_12nc",false,23),
new("hierarchy","Is the product hierarchy SPEC EUV?","default all",true,24),
new("damage_12nc","Does the damaged component have a known 12NC?","inv damage_12nc",false,25),
new("pkg_ok","Correct and undamaged","",false,26),
new("pkg_damaged","Damaged","",false,27),
new("pkg_damaged_known","Does the damaged packaging have a known 12NC?","",false,28),
new("pkg_missing","Missing or incomplete","",false,29),
new("pkg_missing_known","Does the missing packaging have a known 12NC?","",false,30),
new("pkg_incorrect","Incorrect packaging","",false,31),
new("pkg_incorrect_known","Does the correct replacement packaging have a known 12NC?","",false,32)]; }
