namespace IxveVio.Models;

// Wire types of the field-sync API (/api/FieldSync/), JSON in camelCase with enums as strings.

public class FieldSyncKundeDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string? Telefon { get; set; }
}

public class FieldSyncAuftragDto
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

public class FieldSyncZeiteintragDto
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

public class FieldSyncAuftragsabgabeDto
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

public class FieldSyncGeraetDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class FieldSyncPullResponse
{
    public List<FieldSyncKundeDto> Kunden { get; set; } = new();
    public List<FieldSyncAuftragDto> Auftraege { get; set; } = new();
    public List<FieldSyncZeiteintragDto> Zeiteintraege { get; set; } = new();
    public List<FieldSyncAuftragsabgabeDto> Auftragsabgaben { get; set; } = new();
    public DateTime ServerUtc { get; set; }
}

public class FieldSyncCreateAuftragsabgabeResponse
{
    public FieldSyncAuftragsabgabeDto Abgabe { get; set; } = new();
    public FieldSyncAuftragDto Auftrag { get; set; } = new();
}

public class FieldSyncRegisterGeraetRequest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class FieldSyncSetAuftragGeraetRequest
{
    public string AuftragId { get; set; } = "";
    public string? GeraetId { get; set; }
}

public class FieldSyncStartZeitRequest
{
    public Guid Id { get; set; }
    public string Mitarbeiter { get; set; } = "";
    public ZeitArt Art { get; set; }
    public string? AuftragId { get; set; }
    public string? AuftragNummer { get; set; }
    public string? Notiz { get; set; }
}

public class FieldSyncStopZeitRequest
{
    public string Mitarbeiter { get; set; } = "";
}

public class FieldSyncCreateAuftragsabgabeRequest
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

public class FieldSyncCreateKundeRequest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string? Telefon { get; set; }
}

public class FieldSyncCreateAuftragRequest
{
    public string Id { get; set; } = "";
    public string Nummer { get; set; } = "";
    public string KundeId { get; set; } = "";
    public string Beschreibung { get; set; } = "";
}

public class FieldSyncUpdateAuftragRequest
{
    public string Id { get; set; } = "";
    public string Nummer { get; set; } = "";
    public string KundeId { get; set; } = "";
    public string Beschreibung { get; set; } = "";
}
