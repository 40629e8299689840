using System.Net;
using System.Text.Json;
using IxveVio.Data;

namespace IxveVio.Helper;

/// <summary>German texts for sync failures and queued changes.</summary>
public static class FieldSyncUserMessages
{
    public static string LogHint => "Details im Protokoll: " + FieldSyncLog.LogFile;

    public static string ToUserMessage(Exception ex)
    {
        return ex switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
                "Anmeldung am Server fehlgeschlagen – Benutzername und Passwort in den Server-Einstellungen prüfen.",
            HttpRequestException { StatusCode: { } status } =>
                $"Der Server hat mit Fehler {(int)status} ({status}) geantwortet.",
            HttpRequestException =>
                "Server nicht erreichbar – Netzwerk und Server-URL prüfen.",
            TaskCanceledException or TimeoutException =>
                "Zeitüberschreitung – der Server hat nicht rechtzeitig geantwortet.",
            JsonException =>
                "Unerwartete Antwort vom Server – Server-URL prüfen.",
            _ => ex.Message
        };
    }

    public static string DescribePendingOp(PendingOp op)
    {
        return op.OpType switch
        {
            "CreateKunde" => "Kunde anlegen",
            "CreateAuftrag" => "Auftrag anlegen",
            "UpdateAuftrag" => "Auftrag bearbeiten",
            "SetAuftragGeraet" => "Gerätezuweisung",
            "StartZeit" => "Zeiterfassung starten",
            "StopZeit" => "Zeiterfassung beenden",
            "CreateAbgabe" => "Auftragsabgabe speichern",
            _ => op.OpType
        };
    }
}
