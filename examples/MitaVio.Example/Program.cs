// MitaVio's main path as its window program runs it: a local prototype database, a manual FRT
// inspection through its checklist, a saved draft and the post.
using MitaVio.Access;
using MitaVio.Core;

var database = new PrototypeDatabase(args.Length > 0 ? args[0] : "mitavio-data");
database.Initialize();
var store = new AccessInspectionStore(database);
var catalog = store.ReadCatalog();

var session = new InspectionWorkspace(catalog).OpenManualFrt();
session.Inspector = catalog.Inspectors[0];
session.DeliveryNumber = "51234567";
session.Material = "SERV.123.45678";
session.SerialNumber = "SN-0001";
session.Plant = catalog.Plants[0];
foreach (var message in InspectionValidation.BeforeChecklist(session, catalog)) Console.WriteLine("Check: " + message);

var checklist = session.OpenChecklist();
foreach (var (key, answer) in new[] { ("out_of_scope", false), ("reticle", false), ("MN", false), ("trp", true), ("trp_match", true) }) checklist.Choose(key, answer);
// Every further question shown is answered No, then the packaging is confirmed correct.
while (checklist.Displayed.FirstOrDefault(q => q.Answer == 'U' && !q.Key.StartsWith("pkg_")) is { } question) checklist.Choose(question.Key, false);
checklist.Choose("pkg_ok", true);
var result = checklist.Finish();
session.CompleteChecklist(result);
session.DraftRevision = store.SaveDraft(session.Draft());

var errors = InspectionValidation.BeforePost(session, catalog);
foreach (var message in errors) Console.WriteLine("Check: " + message);
if (errors.Count > 0) return 1;
var id = store.Post(session.Draft(), checklist.Snapshot());
Console.WriteLine($"Result: {result.Heading} (SLOC {result.Sloc}, status {result.Status})");
Console.WriteLine($"Posted record {id}");
var row = store.History(session.Workspace).First(r => r.Id == id);
Console.WriteLine($"History: #{row.Id} {row.Inspector}, delivery {row.DeliveryNumber}, {row.Material} {row.SerialNumber}, plant {row.Plant}, SLOC {row.Sloc}, ended {row.Ended:yyyy-MM-dd HH:mm}");
return 0;
