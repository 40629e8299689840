using IxveVio.Models;

namespace IxveVio.Data;

/// <summary>The device's local copy of the field data and the outbox of changes not yet uploaded.</summary>
public interface IFieldLocalStore : IDisposable
{
    void EnsureCreated();

    DateTime? GetLastPullUtc();
    void SetLastPullUtc(DateTime? utc);

    /// <summary>Removes customers, orders, times and handovers; the outbox stays.</summary>
    void ClearFieldData();

    void UpsertKunde(Kunde kunde);
    void UpsertAuftrag(Auftrag auftrag);
    void UpsertZeit(Zeiteintrag zeit);
    void UpsertAbgabe(AuftragsAbgabe abgabe);

    IReadOnlyList<Kunde> LoadKunden();
    IReadOnlyList<Auftrag> LoadAuftraege();
    IReadOnlyList<Zeiteintrag> LoadZeiten();
    IReadOnlyList<AuftragsAbgabe> LoadAbgaben();

    void EnqueuePendingOp(string opType, string payloadJson);

    /// <summary>Oldest first.</summary>
    IReadOnlyList<PendingOp> ListPendingOps();
    void RemovePendingOp(long id);
    int PendingOpCount();
}
