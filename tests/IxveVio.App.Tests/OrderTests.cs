/*
 * Headless UI tests that drive the main view model against a shared sync server and check two
 * things: the view model's state and what the server returns from its pull endpoint. Each test
 * gets a connected view model, usually logs in, and runs commands the way the view would. They
 * cover customer creation and its validation, suggested order numbers, saving and editing orders
 * with a device, station confirmation gated by assignment, and device registration. All classes in
 * the xUnit "server" collection share one fixture and run one after another, so data created here
 * stays on the server for later tests, which is why names and ids get random suffixes.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using IxveVio.Models;
using IxveVio.Views;
using Xunit;

namespace IxveVio.Tests;

[Collection("server")]
public class OrderTests
{
    /// <summary>
    /// Shared collection fixture; it is the same server instance for every test in the collection,
    /// not a fresh one per class.
    /// </summary>
    private readonly SyncServerFixture _server;

    public OrderTests(SyncServerFixture server) => _server = server;

    /// <summary>
    /// Posts an empty body to the pull endpoint and returns one named array of the response, such
    /// as "kunden" or "auftraege", so a test can see what actually reached the server rather than
    /// only the local lists.
    /// </summary>
    private async Task<JsonElement[]> PullFromServer(string list)
        => (await _server.CallAsync(HttpMethod.Post, "pull", new { })).GetProperty(list).EnumerateArray().ToArray();

    [AvaloniaFact]
    public async Task A_new_customer_is_listed_and_stored_on_the_server_and_a_nameless_one_is_refused()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);

        // Only the street is filled in, so creation must be refused for the missing name, and the
        // street must still be there afterwards, meaning a refusal does not clear the form.
        vm.KundeStrasse = "Ohne Name 1";
        await vm.AnlegenKundeCommand.ExecuteAsync(null);
        Assert.Equal("Kundenname ist erforderlich.", vm.ToastMessage);
        Assert.Equal("Ohne Name 1", vm.KundeStrasse);

        // Six hex characters from a new Guid keep the name unique across runs against the shared
        // server, so Assert.Single matches only this customer.
        var name = "Kunde " + Guid.NewGuid().ToString("N")[..6];
        vm.KundeName = name;
        vm.KundePlz = "24103";
        vm.KundeOrt = "Kiel";
        await vm.AnlegenKundeCommand.ExecuteAsync(null);

        var kunde = Assert.Single(vm.Kunden, k => k.Name == name);
        // A successful creation is expected to empty the name field.
        Assert.Equal("", vm.KundeName);
        // Matching on the id the client shows checks that the server stored the customer under
        // that same id, together with its place.
        Assert.Contains(await PullFromServer("kunden"), k => k.GetProperty("id").GetString() == kunde.Id && k.GetProperty("ort").GetString() == "Kiel");
    }

    [AvaloniaFact]
    public async Task A_new_order_gets_the_suggested_number_is_saved_edited_and_given_a_device()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);
        // The view is shown in a headless window so its bindings, including the customer and
        // device pickers, are live while the commands run.
        var window = new Window { Width = 1200, Height = 800, Content = new MainView { DataContext = vm } };
        window.Show();
        // Drops the "AO-" prefix and parses the rest; if the highest existing number is AO-1003,
        // the new order must be suggested as AO-1004. Any number not in this form would make
        // int.Parse throw.
        var hoechste = vm.Auftraege.Max(a => int.Parse(a.Nummer["AO-".Length..]));

        vm.NeuerAuftragCommand.Execute(null);
        Assert.Equal($"AO-{hoechste + 1}", vm.AuftragNummer);
        vm.AuftragKunde = vm.Kunden.First(k => k.Id == "ku-1002");
        vm.AuftragBeschreibung = "Neue Anlage";
        vm.AuftragGeraet = vm.Geraete.First(g => g.Id == "gr-tablet-2");
        await vm.SpeichereAuftragCommand.ExecuteAsync(null);

        var auftrag = vm.SelectedAuftrag!;
        Assert.Equal($"AO-{hoechste + 1}", auftrag.Nummer);
        // The detail line joins status, description and device name with " · ".
        Assert.Equal("Offen · Neue Anlage · Tablet Service 2", auftrag.Detail);

        // The sync hands the pickers new lists; the form keeps its customer and device.
        await vm.SyncCommand.ExecuteAsync(null);
        vm.AuftragBeschreibung = "Neue Anlage, zweiter Termin";
        await vm.SpeichereAuftragCommand.ExecuteAsync(null);
        // After the sync has replaced the picker lists, a second save must still carry the same
        // device.
        Assert.Equal("Tablet Service 2", vm.SelectedAuftrag!.GeraetName);
        var aufServer = (await PullFromServer("auftraege")).Single(a => a.GetProperty("id").GetString() == auftrag.Id);
        Assert.Equal("Neue Anlage, zweiter Termin", aufServer.GetProperty("beschreibung").GetString());
        Assert.Equal("gr-tablet-2", aufServer.GetProperty("geraetId").GetString());

        vm.NeuerAuftragCommand.Execute(null);
        // Surrounding spaces and lower case must not hide the clash with AO-1001; the save is
        // expected to refuse it as an existing number.
        vm.AuftragNummer = " ao-1001 ";
        vm.AuftragKunde = vm.Kunden[0];
        await vm.SpeichereAuftragCommand.ExecuteAsync(null);
        Assert.Equal("Auftragsnummer existiert bereits.", vm.ToastMessage);
        // A refused save leaves no order selected.
        Assert.Null(vm.SelectedAuftrag);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_station_is_confirmed_only_after_it_is_assigned_to_the_order()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        await Ui.LogInAsync(vm);
        // Any open order will do; the test later expects the confirmation to move it to
        // InBearbeitung.
        vm.SelectedAuftrag = vm.Auftraege.First(a => a.Status == AuftragStatus.Offen);
        vm.SelectedStation = vm.Stationen[1];
        vm.BestaetigungKommentar = "Geprüft";

        // The station is not yet assigned to the order, so confirming must be refused and record
        // nothing.
        await vm.BestaetigenCommand.ExecuteAsync(null);
        Assert.Equal("Station gehört nicht zu diesem Auftrag.", vm.ToastMessage);
        Assert.Empty(vm.Bestaetigungen);

        // Assigns the selected station to the selected order, after which the summary line names
        // it.
        vm.StationZuordnenCommand.Execute(null);
        Assert.Equal("Zugeordnet: Qualität", vm.ZugeordneteStationen);
        await vm.BestaetigenCommand.ExecuteAsync(null);

        var bestaetigung = Assert.Single(vm.Bestaetigungen);
        // The confirmation records the station name, the employee "demo" and the comment entered
        // before.
        Assert.Equal(("Qualität", "demo", "Geprüft"), (bestaetigung.StationName, bestaetigung.Mitarbeiter, bestaetigung.Kommentar));
        Assert.Equal(AuftragStatus.InBearbeitung, vm.SelectedAuftrag!.Status);
    }

    [AvaloniaFact]
    public async Task This_device_is_registered_and_listed()
    {
        var vm = await Ui.ConnectedViewModel(_server.Url);
        // No login here; the device is registered through the server settings.
        vm.OpenServerSettingsCommand.Execute(null);
        vm.GeraetId = "gr-" + Guid.NewGuid().ToString("N")[..6];
        vm.GeraetName = "Testgerät";

        await vm.RegisterGeraetCommand.ExecuteAsync(null);

        Assert.Contains(vm.Geraete, g => g.Id == vm.GeraetId && g.Name == "Testgerät");
        // The id must also be written to the stored app settings, not just to the view model.
        Assert.Equal(vm.GeraetId, Base.AppSettingsStore.Load().GeraetId);
    }
}
