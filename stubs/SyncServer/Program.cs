// Stand-in for the field-sync and theme server: keeps its data in memory, seeded from seed.json,
// and serves the routes the app calls under /api/FieldSync/ and /api/Themes/.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

// Field-sync routes under /api/FieldSync pass a filter that compares the Authorization header with
// Basic credentials built from SYNC_USER and SYNC_PASSWORD, which default to sync and sync. Each
// field-sync handler runs inside Store.Locked, so all reads and writes of the shared dictionaries
// happen under one lock. Record writes go through Touch, which stamps ModifiedUtc. Pull compares
// that stamp with SinceUtc to return only the records changed since then, and WithNames refills
// customer and device names from the current data. Theme routes need no credentials; they list the
// .axaml files and version each one by the first 12 hex digits of its SHA-256 hash.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

var user = Environment.GetEnvironmentVariable("SYNC_USER") ?? "sync";
var password = Environment.GetEnvironmentVariable("SYNC_PASSWORD") ?? "sync";
var themesDirectory = Path.Combine(AppContext.BaseDirectory, "themes");
var data = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

var field = app.MapGroup("/api/FieldSync").AddEndpointFilter(async (context, next) =>
{
    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
    return context.HttpContext.Request.Headers.Authorization.ToString() == expected
        ? await next(context)
        : Results.Unauthorized();
});

field.MapPost("/pull", (PullRequest request) => data.Locked(() =>
{
    var now = DateTime.UtcNow;
    bool Changed(Record r) => request.SinceUtc == null || r.ModifiedUtc > request.SinceUtc.Value.ToUniversalTime();
    return Results.Ok(new
    {
        kunden = data.Kunden.Values.Where(Changed).ToList(),
        auftraege = data.Auftraege.Values.Where(a => Changed(a) && (request.GeraetId == null || a.GeraetId == request.GeraetId)).Select(data.WithNames).ToList(),
        zeiteintraege = data.Zeiten.Values.Where(z => Changed(z) && (request.Mitarbeiter == null || z.Mitarbeiter == request.Mitarbeiter)).ToList(),
        auftragsabgaben = data.Abgaben.Values.Where(a => Changed(a) && (request.Mitarbeiter == null || a.Mitarbeiter == request.Mitarbeiter)).ToList(),
        serverUtc = now
    });
}));

field.MapGet("/geraete", () => data.Locked(() => Results.Ok(data.Geraete.Values.ToList())));

field.MapPost("/geraete", (Geraet geraet) => data.Locked(() =>
{
    data.Geraete[geraet.Id] = geraet;
    return Results.Ok(geraet);
}));

field.MapPost("/kunden", (Kunde kunde) => data.Locked(() =>
{
    data.Kunden[kunde.Id] = data.Touch(kunde);
    return Results.Ok(kunde);
}));

field.MapPost("/auftraege", (Auftrag auftrag) => data.Locked(() => data.SaveAuftrag(auftrag, mustExist: false)));
field.MapPut("/auftraege", (Auftrag auftrag) => data.Locked(() => data.SaveAuftrag(auftrag, mustExist: true)));

field.MapPost("/auftraege/geraet", (SetGeraetRequest request) => data.Locked(() =>
{
    if (!data.Auftraege.TryGetValue(request.AuftragId, out var auftrag))
        return Results.NotFound();
    auftrag.GeraetId = request.GeraetId;
    return Results.Ok(data.WithNames(data.Touch(auftrag)));
}));

field.MapPost("/zeiten/start", (Zeiteintrag request) => data.Locked(() =>
{
    var laufend = data.Zeiten.Values.FirstOrDefault(z => z.Mitarbeiter == request.Mitarbeiter && z.EndeUtc == null);
    if (laufend != null)
        return Results.Ok(laufend);
    if (request.Id == Guid.Empty)
        request.Id = Guid.NewGuid();
    request.StartUtc = DateTime.UtcNow;
    request.EndeUtc = null;
    data.Zeiten[request.Id] = data.Touch(request);
    return Results.Ok(request);
}));

field.MapPost("/zeiten/stop", (StopRequest request) => data.Locked(() =>
{
    var laufend = data.Zeiten.Values.FirstOrDefault(z => z.Mitarbeiter == request.Mitarbeiter && z.EndeUtc == null);
    if (laufend == null)
        return Results.NoContent();
    laufend.EndeUtc = DateTime.UtcNow;
    return Results.Ok(data.Touch(laufend));
}));

field.MapPost("/abgaben", (Abgabe abgabe) => data.Locked(() =>
{
    if (!data.Auftraege.TryGetValue(abgabe.AuftragId, out var auftrag))
        return Results.NotFound();
    data.Abgaben[abgabe.Id] = data.Touch(abgabe);
    auftrag.Status = AuftragStatus.Abgeschlossen;
    return Results.Ok(new { abgabe, auftrag = data.WithNames(data.Touch(auftrag)) });
}));

app.MapPost("/api/Themes/getversions", () => Results.Ok(
    Directory.GetFiles(themesDirectory, "*.axaml").Select(file => new
    {
        themeId = Path.GetFileNameWithoutExtension(file),
        version = ThemeVersion(file)
    })));

app.MapPost("/api/Themes/download", (ThemeRequest request) =>
{
    var file = Directory.GetFiles(themesDirectory, "*.axaml")
        .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == request.ThemeId);
    return file == null
        ? Results.NotFound()
        : Results.Ok(new { themeId = request.ThemeId, version = ThemeVersion(file), content = File.ReadAllText(file) });
});

app.Run();

static string ThemeVersion(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))[..12];

enum AuftragStatus { Offen, InBearbeitung, Abgeschlossen }

enum ZeitArt { Arbeit, Fahrt, Ruest }

abstract class Record
{
    [JsonIgnore]
    public DateTime ModifiedUtc { get; set; }
}

class Kunde : Record
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string? Telefon { get; set; }
}

class Auftrag : Record
{
    public string Id { get; set; } = "";
    public string Nummer { get; set; } = "";
    public string KundeId { get; set; } = "";
    public string KundeName { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public AuftragStatus Status { get; set; }
    public string? GeraetId { get; set; }
    public string? GeraetName { get; set; }
}

class Zeiteintrag : Record
{
    public Guid Id { get; set; }
    public string Mitarbeiter { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime? EndeUtc { get; set; }
    public ZeitArt Art { get; set; }
    public string? AuftragId { get; set; }
    public string? AuftragNummer { get; set; }
    public string? Notiz { get; set; }
}

class Abgabe : Record
{
    public Guid Id { get; set; }
    public string AuftragId { get; set; } = "";
    public string AuftragNummer { get; set; } = "";
    public string Mitarbeiter { get; set; } = "";
    public string Taetigkeit { get; set; } = "";
    public long ArbeitszeitSekunden { get; set; }
    public long FahrzeitSekunden { get; set; }
    public long RuestzeitSekunden { get; set; }
    public string UnterschriftPngBase64 { get; set; } = "";
    public DateTime ZeitpunktUtc { get; set; }
}

record Geraet(string Id, string Name);
record PullRequest(DateTime? SinceUtc, string? Mitarbeiter, string? GeraetId);
record SetGeraetRequest(string AuftragId, string? GeraetId);
record StopRequest(string Mitarbeiter);
record ThemeRequest(string ThemeId, string? Version);

class Seed
{
    public List<Kunde> Kunden { get; set; } = new();
    public List<Auftrag> Auftraege { get; set; } = new();
    public List<Geraet> Geraete { get; set; } = new();
}

class Store
{
    private readonly object _gate = new();
    public Dictionary<string, Kunde> Kunden { get; } = new();
    public Dictionary<string, Auftrag> Auftraege { get; } = new();
    public Dictionary<Guid, Zeiteintrag> Zeiten { get; } = new();
    public Dictionary<Guid, Abgabe> Abgaben { get; } = new();
    public Dictionary<string, Geraet> Geraete { get; } = new();

    public static Store Load(string seedFile)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), options)!;
        var store = new Store();
        seed.Kunden.ForEach(k => store.Kunden[k.Id] = store.Touch(k));
        seed.Auftraege.ForEach(a => store.Auftraege[a.Id] = store.Touch(a));
        seed.Geraete.ForEach(g => store.Geraete[g.Id] = g);
        return store;
    }

    public IResult Locked(Func<IResult> action)
    {
        lock (_gate)
            return action();
    }

    public T Touch<T>(T record) where T : Record
    {
        record.ModifiedUtc = DateTime.UtcNow;
        return record;
    }

    /// <summary>The customer's and the device's names as they stand now.</summary>
    public Auftrag WithNames(Auftrag auftrag)
    {
        auftrag.KundeName = Kunden.TryGetValue(auftrag.KundeId, out var kunde) ? kunde.Name : "";
        auftrag.GeraetName = auftrag.GeraetId != null && Geraete.TryGetValue(auftrag.GeraetId, out var geraet) ? geraet.Name : null;
        return auftrag;
    }

    /// <summary>Creates under the client's id or updates; a number another order has is refused.</summary>
    public IResult SaveAuftrag(Auftrag request, bool mustExist)
    {
        Auftraege.TryGetValue(request.Id, out var bestehend);
        if (mustExist && bestehend == null)
            return Results.NotFound();
        if (!Kunden.ContainsKey(request.KundeId))
            return Results.BadRequest("Unbekannter Kunde.");
        if (Auftraege.Values.Any(a => a.Id != request.Id && string.Equals(a.Nummer, request.Nummer, StringComparison.OrdinalIgnoreCase)))
            return Results.Conflict("Auftragsnummer existiert bereits.");

        var auftrag = bestehend ?? new Auftrag { Id = request.Id, Status = AuftragStatus.Offen };
        auftrag.Nummer = request.Nummer;
        auftrag.KundeId = request.KundeId;
        auftrag.Beschreibung = request.Beschreibung;
        Auftraege[auftrag.Id] = Touch(auftrag);
        return Results.Ok(WithNames(auftrag));
    }
}
