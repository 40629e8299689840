/*
 * Tests time tracking, order handover with a customer signature, and changes queued while the
 * server cannot be reached. The first tests drive the view model against the shared server fixture
 * and confirm results through the pull endpoint. The offline handover test runs its own fixture,
 * which it can stop and restart on the same port without disturbing the shared one. The last two
 * tests work directly on FieldLocalStore and FieldDataService in a fresh home directory. Through
 * them they check the order of queued operations and how time sums are formed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxveVio.Base;
using IxveVio.Data;
using IxveVio.Models;
using IxveVio.Services;
using IxveVio.ViewModels;
using IxveVio.Views;
using Xunit;

namespace IxveVio.Tests;

[Collection("server")]
public class TimeAndHandoverTests
{
    private readonly SyncServerFixture _server;

    public TimeAndHandoverTests(SyncServerFixture server) => _server = server;

    [AvaloniaFact]
    public async Task Travel_and_work_entries_are_started_stopped_and_listed_for_today()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);

        vm.SelectedZeitArt = vm.ZeitArtOptions.Single(o => o.Art == ZeitArt.Fahrt);
        // A second start while the travel entry runs must not replace it; the running entry keeps
        // the travel entry's id and kind.
        await vm.StartZeitCommand.ExecuteAsync(null);
        var fahrt = vm.LaufendeZeit!;
        vm.SelectedZeitArt = vm.ZeitArtOptions.Single(o => o.Art == ZeitArt.Arbeit);
        await vm.StartZeitCommand.ExecuteAsync(null);
        Assert.Equal((fahrt.Id, ZeitArt.Fahrt), (vm.LaufendeZeit!.Id, vm.LaufendeZeit.Art));
        await vm.StopZeitCommand.ExecuteAsync(null);
        Assert.Null(vm.LaufendeZeit);

        // With an order and a note set, the next entry is tied to AO-1003 and carries the note.
        vm.ZeitAuftrag = vm.Auftraege.Single(a => a.Nummer == "AO-1003");
        vm.ZeitNotiz = "Filter getauscht";
        await vm.StartZeitCommand.ExecuteAsync(null);
        // A running entry shows "läuft" in place of a duration.
        Assert.Equal("läuft", vm.LaufendeZeit!.Value);
        await vm.StopZeitCommand.ExecuteAsync(null);

        var heute = vm.ZeiteintraegeHeute;
        // The work entry was started last and is expected first, so today's list is read newest
        // first.
        var arbeit = heute[0];
        // Started and stopped within a minute, so the duration is "0:00" in hours and minutes; an
        // entry without an order has no category.
        Assert.Equal(("AO-1003", "Arbeit · Filter getauscht", "0:00"), (arbeit.Category, arbeit.Description, arbeit.Value));
        Assert.Contains(heute, z => z.Id == fahrt.Id && z.Category == null && z.Value == "0:00");
    }

    [AvaloniaFact]
    public async Task The_handover_is_refused_without_activity_or_signature_and_closes_the_order()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);
        // A new order is used so the handover does not close one of the seeded orders other tests
        // depend on.
        vm.NeuerAuftragCommand.Execute(null);
        vm.AuftragKunde = vm.Kunden.Single(k => k.Id == "ku-1003");
        vm.AuftragBeschreibung = "Abgabe testen";
        await vm.SpeichereAuftragCommand.ExecuteAsync(null);
        var auftrag = vm.SelectedAuftrag!;
        vm.ZeitAuftrag = auftrag;
        // One short work entry gives the time summary lines something to sum.
        await vm.StartZeitCommand.ExecuteAsync(null);
        await vm.StopZeitCommand.ExecuteAsync(null);

        var window = new Window { Width = 1200, Height = 900, Content = new MainView { DataContext = vm } };
        window.Show();
        Assert.Equal("Praxis Dr. Wolff, Lindenallee 7, 20095 Hamburg", vm.FirmaAnzeige);
        Assert.Equal($"Auftrag {auftrag.Nummer} – Abgabe testen", vm.KopfZeile);
        // Each kind is summed for this order; all three are zero here because the only entry
        // lasted under a minute.
        Assert.Equal("Arbeitszeit 0:00 · Fahrzeit 0:00 · Rüstzeit 0:00", vm.ZeitDetailInfo);
        Assert.StartsWith($"Zeitfenster: {DateTime.Now:dd.MM.yyyy}", vm.ZeitGesamtfenster);

        // Checks run in a fixed order: the activity text first, then the signature.
        await vm.AbgebenCommand.ExecuteAsync(null);
        Assert.Equal("Bitte die ausgeführte Tätigkeit eintragen.", vm.ToastMessage);
        vm.Taetigkeit = "Klimagerät gereinigt";
        await vm.AbgebenCommand.ExecuteAsync(null);
        Assert.Equal("Bitte die Unterschrift des Kunden erfassen.", vm.ToastMessage);

        vm.UnterschriftErfassenCommand.Execute(null);
        // Taking over an empty pad is refused and the overlay stays open.
        vm.SignaturUebernehmenCommand.Execute(null);
        Assert.Equal("Bitte im Feld unterschreiben.", vm.ToastMessage);
        Assert.True(vm.IsSignatureVisible);
        // Runs pending UI work so the overlay's canvas exists and is laid out before points are
        // translated into it.
        Dispatcher.UIThread.RunJobs();
        var pad = window.GetVisualDescendants().OfType<Canvas>().Single(c => c.Name == "Pad");
        // Press, move and release in window coordinates draw one stroke on the canvas named "Pad".
        window.MouseDown(pad.TranslatePoint(new Point(40, 60), window)!.Value, MouseButton.Left);
        window.MouseMove(pad.TranslatePoint(new Point(200, 120), window)!.Value);
        window.MouseUp(pad.TranslatePoint(new Point(300, 80), window)!.Value, MouseButton.Left);
        vm.SignaturUebernehmenCommand.Execute(null);
        Assert.False(vm.IsSignatureVisible);
        Assert.True(vm.HasUnterschrift);

        await vm.AbgebenCommand.ExecuteAsync(null);

        Assert.Equal(AuftragStatus.Abgeschlossen, vm.SelectedAuftrag!.Status);
        Assert.True(vm.IsAbgeschlossen);
        Assert.StartsWith($"Abgegeben am {DateTime.Now:dd.MM.yyyy}", vm.AbgabeInfo);
        var pull = await _server.CallAsync(HttpMethod.Post, "pull", new { });
        var abgabe = pull.GetProperty("auftragsabgaben").EnumerateArray().Single(a => a.GetProperty("auftragId").GetString() == auftrag.Id);
        Assert.Equal("Klimagerät gereinigt", abgabe.GetProperty("taetigkeit").GetString());
        // The signature is decoded from base64 and bytes 1 to 3 are read, which in a PNG file's
        // signature are the ASCII letters "PNG".
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(abgabe.GetProperty("unterschriftPngBase64").GetString()!), 1, 3));
        Assert.Contains(pull.GetProperty("auftraege").EnumerateArray(), a => a.GetProperty("id").GetString() == auftrag.Id && a.GetProperty("status").GetString() == "Abgeschlossen");
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_handover_made_while_the_server_is_down_is_kept_and_reaches_the_server_on_the_next_sync()
    {
        // A separate fixture, so stopping it does not affect the shared server.
        var server = new SyncServerFixture();
        var vm = await Ui.ConnectedViewModel(server.Url);
        await Ui.LogInAsync(vm);
        // Supplies fixed signature bytes and a no-op in place of the canvas, so no window is
        // needed.
        vm.RegisterSignatureOverlay(() => new byte[] { 1, 2, 3 }, () => { });
        vm.SelectedAuftrag = vm.Auftraege.Single(a => a.Nummer == "AO-1002");
        vm.Taetigkeit = "Schweißnaht geprüft";
        vm.UnterschriftErfassenCommand.Execute(null);
        vm.SignaturUebernehmenCommand.Execute(null);
        // The server is stopped only after setup; the handover must still complete locally and
        // report that it was stored locally.
        server.Dispose();

        await vm.AbgebenCommand.ExecuteAsync(null);
        Assert.Contains("lokal gespeichert", vm.ToastMessage);
        Assert.True(vm.IsAbgeschlossen);

        // Restarting on the same port lets the view model's configured URL reach the server again.
        server = SyncServerFixture.OnPort(server.Port);
        try
        {
            await vm.SyncCommand.ExecuteAsync(null);
            Assert.Equal(FieldSyncStatus.Synced, vm.SyncStatus);
            var pull = await server.CallAsync(HttpMethod.Post, "pull", new { });
            Assert.Contains(pull.GetProperty("auftragsabgaben").EnumerateArray(), a => a.GetProperty("taetigkeit").GetString() == "Schweißnaht geprüft");
            Assert.Equal(AuftragStatus.Abgeschlossen, vm.Auftraege.Single(a => a.Nummer == "AO-1002").Status);
        }
        finally
        {
            server.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task Queued_changes_are_replayed_oldest_first_so_an_order_follows_its_new_customer()
    {
        TestHome.Fresh();
        // URL and account go into the stored settings before the service is created, which reads
        // them from there.
        AppSettingsStore.Update(s => { s.ApiUrl = _server.Url; s.ApiUsername = "sync"; s.ApiPassword = "sync"; });
        var store = new FieldLocalStore(Path.Combine(AppSettingsStore.DataDirectory, "fielddata.db"));
        using var service = new FieldDataService(store);
        // The first sync fills the local store, so customers and devices exist locally.
        await service.SyncAsync("demo");
        // The server stops answering; the next sync after it is back pulls only what changed.
        AppSettingsStore.Update(s => s.ApiUrl = SyncServerFixture.DeadUrl);
        // Rereads the settings so the service now targets the dead URL.
        service.ConfigureApi();
        // Each write throws FieldSyncException while offline, yet the lookups below show it was
        // still applied locally and queued.
        await Assert.ThrowsAsync<FieldSyncException>(() => service.AnlegenKundeAsync("Neukunde", "", "", "", null));
        var kunde = service.AlleKunden.Single(k => k.Name == "Neukunde");
        // A random suffix up to 99999 keeps the order number from colliding with earlier runs on
        // the shared server.
        await Assert.ThrowsAsync<FieldSyncException>(() => service.SpeichereAuftragAsync(null, "AO-7" + Random.Shared.Next(100000), kunde.Id, "Erstauftrag", "gr-tablet-2"));
        var auftrag = service.AlleAuftraege.Single(a => a.Beschreibung == "Erstauftrag");
        // A unique employee name makes Assert.Single at the end see only this test's entry.
        var wer = "offline-" + Guid.NewGuid().ToString("N")[..6];
        await Assert.ThrowsAsync<FieldSyncException>(() => service.StartZeitAsync(wer, ZeitArt.Arbeit, auftrag.Id, auftrag.Nummer, null));
        await Assert.ThrowsAsync<FieldSyncException>(() => service.StopZeitAsync(wer));
        // The queue keeps call order, and saving an order with a device queues CreateAuftrag
        // followed by SetAuftragGeraet.
        Assert.Equal(new[] { "CreateKunde", "CreateAuftrag", "SetAuftragGeraet", "StartZeit", "StopZeit" }, store.ListPendingOps().Select(op => op.OpType));

        AppSettingsStore.Update(s => s.ApiUrl = _server.Url);
        service.ConfigureApi();
        // Replaying oldest first creates the customer before the order that refers to it, so the
        // order ends up with its customer and device.
        await service.SyncAsync("demo");

        Assert.Equal(0, store.PendingOpCount());
        Assert.Contains(service.AlleAuftraege, a => a.Beschreibung == "Erstauftrag" && a.Kunde == "Neukunde" && a.GeraetName == "Tablet Service 2");
        Assert.Single(service.Zeiteintraege, z => z.Mitarbeiter == wer);
    }

    [AvaloniaFact]
    public void Time_sums_count_finished_entries_of_the_order_by_kind()
    {
        TestHome.Fresh();
        var store = new FieldLocalStore(Path.Combine(AppSettingsStore.DataDirectory, "fielddata.db"));
        var tag = DateTime.Today;
        // Times are minutes after midnight today; a negative end leaves Ende null, making the
        // entry still running.
        void Eintrag(ZeitArt art, int von, int bis, string wer = "demo", string auftrag = "ao-1")
            => store.UpsertZeit(new Zeiteintrag { Id = Guid.NewGuid(), Mitarbeiter = wer, Art = art, AuftragId = auftrag, Start = tag.AddMinutes(von), Ende = bis < 0 ? null : tag.AddMinutes(bis) });
        // Creates the tables before the helper writes entries.
        store.EnsureCreated();
        // For order ao-1 and demo: work 480 to 570 is 90 minutes, travel 570 to 600 is 30, setup
        // 600 to 615 is 15, and the running work entry adds nothing.
        Eintrag(ZeitArt.Arbeit, 480, 570);
        Eintrag(ZeitArt.Fahrt, 570, 600);
        Eintrag(ZeitArt.Ruest, 600, 615);
        Eintrag(ZeitArt.Arbeit, 615, -1);
        // Another employee's entry and another order's entry test the two filters.
        Eintrag(ZeitArt.Arbeit, 480, 540, wer: "anna");
        Eintrag(ZeitArt.Fahrt, 480, 540, auftrag: "ao-2");
        using var service = new FieldDataService(store);

        var summen = service.SummenForAuftrag("ao-1", "demo");
        Assert.Equal((TimeSpan.FromMinutes(90), TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(15)), (summen.Arbeitszeit, summen.Fahrzeit, summen.Ruestzeit));
        // Without an employee filter, anna's 60 minutes join demo's 90, giving 150 minutes of
        // work.
        Assert.Equal(TimeSpan.FromMinutes(150), service.SummenForAuftrag("ao-1", null).Arbeitszeit);
    }
}
