namespace IxveVio.Models;

public enum AuftragStatus
{
    Offen,
    InBearbeitung,
    Abgeschlossen
}

public enum ZeitArt
{
    Arbeit,
    Fahrt,
    Ruest
}

public enum FieldSyncStatus
{
    Synced,
    Pending,
    Offline,
    Error
}

public class Kunde
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string? Telefon { get; set; }
}

public class Auftrag
{
    public string Id { get; set; } = "";
    public string Nummer { get; set; } = "";
    public string KundeId { get; set; } = "";
    /// <summary>The customer's name, kept with the order for the lists.</summary>
    public string Kunde { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public AuftragStatus Status { get; set; }
    public string? GeraetId { get; set; }
    public string? GeraetName { get; set; }
    public string[] StationIds { get; set; } = Array.Empty<string>();

    // Read by the detail card template of the order lists.
    public string Title => Nummer;
    public string Subtitle => Kunde;
    public string Detail => string.Join(" · ", new[] { Status.ToString(), Beschreibung, GeraetName }
        .Where(part => !string.IsNullOrWhiteSpace(part)));
}

public class Zeiteintrag
{
    public Guid Id { get; set; }
    public string Mitarbeiter { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime? Ende { get; set; }
    public ZeitArt Art { get; set; }
    public string? AuftragId { get; set; }
    public string? AuftragNummer { get; set; }
    public string? Notiz { get; set; }

    public bool IstLaufend => Ende == null;

    // Read by the entry card template; a null category shows "Allgemein".
    public string? Category => AuftragNummer;
    public string Description => string.IsNullOrWhiteSpace(Notiz) ? Art.ToString() : $"{Art} · {Notiz}";
    public string Value => Ende is { } ende ? (ende - Start).ToString(@"h\:mm") : "läuft";
}

public class AuftragZeitSummen
{
    public TimeSpan Arbeitszeit { get; set; }
    public TimeSpan Fahrzeit { get; set; }
    public TimeSpan Ruestzeit { get; set; }
}

public class AuftragsAbgabe
{
    public Guid Id { get; set; }
    public string AuftragId { get; set; } = "";
    public string AuftragNummer { get; set; } = "";
    public string Mitarbeiter { get; set; } = "";
    public string Taetigkeit { get; set; } = "";
    public TimeSpan Arbeitszeit { get; set; }
    public TimeSpan Fahrzeit { get; set; }
    public TimeSpan Ruestzeit { get; set; }
    public byte[] UnterschriftPng { get; set; } = Array.Empty<byte>();
    public DateTime Zeitpunkt { get; set; }
}

public class AuftragsBestaetigung
{
    public string AuftragId { get; set; } = "";
    public string AuftragNummer { get; set; } = "";
    public string StationId { get; set; } = "";
    public string StationName { get; set; } = "";
    public DateTime Zeitpunkt { get; set; }
    public string? Mitarbeiter { get; set; }
    public string? Kommentar { get; set; }
}

public class AuftragsStation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Standort { get; set; } = "";
    public bool IstAktiv { get; set; }
    public string? AktuellerAuftragId { get; set; }
}

public class FeldGeraet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class FieldSyncException : Exception
{
    public FieldSyncException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
