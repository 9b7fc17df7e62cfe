/*
 * These tests check how ReferenceCatalog narrows plants and slocs for each workspace. They also
 * check how the IInspectionStore helpers get delivery inspectors, special deliveries and default
 * slocs from history. A stub store serves fixed history rows and a special-sloc map, so the
 * helpers run without a database. A heartbeat test maps last-seen offsets to live states.
 */
namespace MitaVio.Tests;

public class ReferenceCatalogTests
{
    /// <summary>
    /// The stub answers only History, filtered by workspace, and SpecialSloc, looked up by
    /// (delivery, plant). Writes return 0 and there are no drafts.
    /// </summary>
    sealed class Store(IReadOnlyList<InspectionRecord> history, Dictionary<(string, string), string> special) : IInspectionStore
    {
        public ReferenceCatalog ReadCatalog() => ReferenceCatalog.Demo;
        public int Post(InspectionDraft draft, string snapshot) => 0;
        public int SaveDraft(InspectionDraft draft) => 0;
        public IReadOnlyList<InspectionDraft> LoadDrafts() => [];
        public IReadOnlyList<InspectionRecord> History(string workspace) => history.Where(r => r.Workspace == workspace).ToArray();
        public string? SpecialSloc(string delivery, string plant) => special.GetValueOrDefault((delivery, plant));
    }

    /// <summary>
    /// Only workspace, delivery and inspector vary; the other fields are empty or null.
    /// </summary>
    static InspectionRecord Row(string workspace, string delivery, string inspector) => new(0, workspace, inspector, DateTime.Today, null, delivery, "", "", "", "", "", "", "", null);

    [Fact]
    public void CatalogPerWorkspaceAndOtherInspectorsOfADelivery()
    {
        // Vendor returns replace the plants and keep the shared slocs, Toolkits do the reverse,
        // and any other workspace gets the same catalog instance.
        var catalog = ReferenceCatalog.Demo with { VendorPlants = ["NL99"], ToolkitSlocs = ["T1"] };
        Assert.Equal(["NL99"], catalog.ForWorkspace("Vendor returns").Plants);
        Assert.Same(catalog.Slocs, catalog.ForWorkspace("Vendor returns").Slocs);
        Assert.Same(catalog.Plants, catalog.ForWorkspace("Toolkits").Plants);
        Assert.Equal(["T1"], catalog.ForWorkspace("Toolkits").Slocs);
        Assert.Same(catalog, catalog.ForWorkspace("Field service returns"));

        IInspectionStore store = new Store([Row("Field service returns", "5001", "Ann"), Row("Field service returns", "5001", "ME"), Row("Field service returns", "5001", " "),
            Row("Field service returns", "5001", "ann"), Row("Field service returns", "5002", "Bob"), Row("Toolkits", "5001", "Cy")], new() { [("5001", "NL05")] = "SP01" });
        // For delivery 5001 in field service returns, "ME" matches the caller "me"
        // case-insensitively and is dropped. The blank name is dropped, "ann" merges into the
        // first-seen "Ann", and rows for 5002 and Toolkits are ignored.
        Assert.Equal(["Ann"], store.DeliveryInspectors("5001", "me"));
        Assert.Equal(["Cy"], store.DeliveryInspectors("Toolkits", "5001", "me"));
        // Delivery 5001 has a special sloc mapped for NL05, so it counts as special; 5002 has
        // none. DefaultSloc for SERV.1 at NL10 yields null.
        Assert.Equal((true, false, null), (store.IsSpecialDelivery("5001"), store.IsSpecialDelivery("5002"), store.DefaultSloc("SERV.1", "NL10")));
    }
}

public class InspectorHeartbeatTests
{
    [Fact]
    public void LiveStateFollowsTheLastBeat()
    {
        var now = new DateTime(2026, 3, 2, 10, 0, 0, 500);
        var beat = new InspectorHeartbeat("k", "Ann", "ann", "PC", "Inspecting", "Field service returns", "SERV.1", now, now.AddSeconds(-90), false);
        // Relative to now: a last-seen time 91 s earlier is Stale, 30 s ahead is still Online and
        // 31 s ahead is Stale. Closed yields Offline, and a missing date yields Unknown.
        Assert.Equal(["Online", "Stale", "Online", "Stale", "Offline", "Unknown"], new[] { beat, beat with { LastSeenDate = now.AddSeconds(-91) }, beat with { LastSeenDate = now.AddSeconds(30) },
            beat with { LastSeenDate = now.AddSeconds(31) }, beat with { Closed = true }, beat with { LastSeenDate = null } }.Select(b => b.LiveState(now)));
    }
}
