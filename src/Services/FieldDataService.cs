/*
 * Keeps customers, orders, time entries and order handovers in memory, backed by a local store,
 * and mirrors each change to a sync API when one is configured. Write methods save to the store
 * and the lists, call the server and replace the local copy with the server's answer. When the
 * call fails, the request JSON goes into a pending-operations outbox and a FieldSyncException
 * tells the user the data is kept locally. SyncAsync runs one sync at a time: it sends the outbox,
 * pulls a full or incremental update and merges it into the store, sends the outbox again and
 * reloads the lists. SyncStatus is derived from the API client, the last sync error and the outbox
 * size, and SyncStateChanged fires after state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxveVio.Base;
using IxveVio.Data;
using IxveVio.Helper;
using IxveVio.Models;

namespace IxveVio.Services
{
    /// <summary>
    /// Owns the local store, the API client and the sync semaphore; Dispose releases all three.
    /// </summary>
    public sealed class FieldDataService : IDisposable
    {
        /// <summary>
        /// Used both to serialize outbox payloads and to deserialize them in FlushPendingOpsAsync,
        /// so the queued JSON round-trips with the same camelCase names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private readonly IFieldLocalStore _store;
        /// <summary>
        /// The four lists below (except stations) are in-memory mirrors of the store:
        /// ReloadFromStore refills them, and the private Upsert helpers patch single entries after
        /// a write.
        /// </summary>
        private readonly List<Kunde> _kunden = new();
        private readonly List<Auftrag> _auftraege = new();
        private readonly List<Zeiteintrag> _zeiten = new();
        /// <summary>
        /// Only Bestaetigen adds to this list; nothing in this class loads it from the store or
        /// writes it there.
        /// </summary>
        private readonly List<AuftragsBestaetigung> _bestaetigungen = new();
        /// <summary>
        /// Filled once in the constructor with fixed entries; ReloadFromStore leaves it alone.
        /// </summary>
        private readonly List<AuftragsStation> _stationen;
        private readonly List<AuftragsAbgabe> _abgaben = new();
        /// <summary>
        /// Null means offline mode: writes stay local without being queued, and SyncStatus reports
        /// Offline.
        /// </summary>
        private FieldSyncApiClient? _api;
        /// <summary>
        /// Server timestamp of the last successful pull, used as the "since" value of the next
        /// incremental pull; null forces a full pull.
        /// </summary>
        private DateTime? _lastSyncUtc;
        /// <summary>
        /// User-facing message of the last failed sync; a non-blank value makes SyncStatus report
        /// Error until the next sync starts.
        /// </summary>
        private string? _lastSyncError;
        /// <summary>
        /// One slot, so concurrent SyncAsync calls run one after another. The write methods do not
        /// take it and can run during a sync.
        /// </summary>
        private readonly SemaphoreSlim _syncGate = new(1, 1);

        /// <summary>
        /// Uses the concrete local store; the internal overload accepts any IFieldLocalStore.
        /// </summary>
        public FieldDataService()
            : this(new FieldLocalStore())
        {
        }

        internal FieldDataService(IFieldLocalStore store)
        {
            // The store is prepared before ConfigureApi reads its last pull time and
            // ReloadFromStore loads its data, so this order must stay.
            _store = store;
            _store.EnsureCreated();
            _stationen = new List<AuftragsStation>
            {
                new() { Id = "st-1", Name = "Montage", Standort = "Halle A", IstAktiv = true },
                new() { Id = "st-2", Name = "Qualität", Standort = "Halle B", IstAktiv = true },
                new() { Id = "st-3", Name = "Versand", Standort = "Lager", IstAktiv = true }
            };
            ConfigureApi();
            ReloadFromStore();
        }

        /// <summary>
        /// Invoked synchronously on whichever thread triggered the change, including after awaits
        /// in the async methods.
        /// </summary>
        public event Action? SyncStateChanged;

        public bool IsApiConfigured => _api != null;

        /// <summary>
        /// Checks run in a fixed order: no API gives Offline, a stored error gives Error, queued
        /// operations give Pending, otherwise Synced. Example: API configured, last sync failed,
        /// three ops queued gives Error, not Pending. Each read queries the store for the outbox
        /// count.
        /// </summary>
        public FieldSyncStatus SyncStatus
        {
            get
            {
                if (_api == null)
                {
                    return FieldSyncStatus.Offline;
                }

                if (!string.IsNullOrWhiteSpace(_lastSyncError))
                {
                    return FieldSyncStatus.Error;
                }

                if (_store.PendingOpCount() > 0)
                {
                    return FieldSyncStatus.Pending;
                }

                return FieldSyncStatus.Synced;
            }
        }

        public string SyncStatusToolTip
        {
            get
            {
                // The Pending and Error texts are built on each read, so they show the current
                // outbox count and the last error message.
                return SyncStatus switch
                {
                    FieldSyncStatus.Synced => "Daten synchronisiert",
                    FieldSyncStatus.Pending => PendingToolTip(),
                    FieldSyncStatus.Offline => "Server nicht konfiguriert – Daten nur lokal verfügbar.",
                    FieldSyncStatus.Error => ErrorToolTip(),
                    _ => ""
                };
            }
        }

        /// <summary>
        /// Can be called again after settings change. It disposes the previous client, builds a new
        /// one from the saved settings and refreshes the last sync time, but keeps the local data;
        /// ResetLocalFieldCacheForNewServer clears that.
        /// </summary>
        public void ConfigureApi()
        {
            _api?.Dispose();
            var syncSettings = AppSettingsStore.Load();
            _api = FieldSyncApiClient.TryCreate(syncSettings);
            // The time saved in the app settings takes precedence; the store's last pull time is
            // used only when the settings hold none.
            _lastSyncUtc = syncSettings.FieldDataLastSyncUtc ?? _store.GetLastPullUtc();
            if (_api == null)
            {
                FieldSyncLog.Warn("Field-Sync: Keine gültige API-URL – Offline-Modus.");
            }

            NotifySyncState();
        }

        /// <summary>
        /// Clears the cached field data and both last-pull markers, so the next sync does a full
        /// pull from the new server. The lists are reloaded so the UI sees the empty state at once.
        /// </summary>
        public void ResetLocalFieldCacheForNewServer()
        {
            _store.ClearFieldData();
            _store.SetLastPullUtc(null);
            _lastSyncUtc = null;
            _lastSyncError = null;
            ReloadFromStore();
            NotifySyncState();
            FieldSyncLog.Info("Lokaler Feld-Cache nach Server-Wechsel geleert.");
        }

        /// <summary>
        /// The wait is outside the try block, so a cancellation while waiting throws without
        /// releasing a slot this call never took.
        /// </summary>
        public async Task SyncAsync(string? mitarbeiter, CancellationToken cancellationToken = default)
        {
            await _syncGate.WaitAsync(cancellationToken);
            try
            {
                await SyncCoreAsync(mitarbeiter, cancellationToken);
            }
            finally
            {
                _syncGate.Release();
            }
        }

        /// <summary>
        /// Any failure is logged, recorded as _lastSyncError and rethrown as FieldSyncException.
        /// The finally block raises SyncStateChanged on success, failure and the offline early
        /// return alike.
        /// </summary>
        private async Task SyncCoreAsync(string? mitarbeiter, CancellationToken cancellationToken)
        {
            // Cleared first so a sync in progress does not keep reporting the previous error.
            _lastSyncError = null;
            // Without an API, the sync only refreshes the lists from the store and returns without
            // throwing.
            if (_api == null)
            {
                FieldSyncLog.Warn("Sync abgebrochen: API nicht konfiguriert.");
                ReloadFromStore();
                NotifySyncState();
                return;
            }

            var pendingBefore = _store.PendingOpCount();
            FieldSyncLog.Info($"Sync gestartet (Mitarbeiter={mitarbeiter}, ausstehend={pendingBefore}).");

            try
            {
                // Local changes go up before the pull so the server's answer already contains
                // them. The second flush picks up operations queued by write methods while the
                // pull was running. A failing operation stops the flush and the whole sync.
                await FlushPendingOpsAsync(cancellationToken);
                // Null except on Android, where the registered device id narrows the pull.
                var geraetId = ResolvePullGeraetId();
                var pull = await PullAndMergeAsync(mitarbeiter, geraetId, cancellationToken);
                await FlushPendingOpsAsync(cancellationToken);
                // The flushes and the merge write only to the store; the in-memory lists see those
                // changes only through this reload.
                ReloadFromStore();
                _lastSyncError = null;
                FieldSyncLog.Info("Sync erfolgreich abgeschlossen.");
            }
            catch (Exception ex)
            {
                // The lists are reloaded even on failure, so whatever was merged before the error
                // becomes visible.
                var userMessage = FieldSyncUserMessages.ToUserMessage(ex);
                _lastSyncError = userMessage;
                FieldSyncLog.Error("Sync fehlgeschlagen: " + userMessage, ex);
                ReloadFromStore();
                throw new FieldSyncException(userMessage, ex);
            }
            finally
            {
                NotifySyncState();
            }
        }

        /// <summary>
        /// Returns an empty list in offline mode. Server errors are not caught here and reach the
        /// caller unchanged.
        /// </summary>
        public async Task<IReadOnlyList<FeldGeraet>> ListGeraeteAsync(CancellationToken cancellationToken = default)
        {
            if (_api == null)
            {
                return [];
            }

            var dtos = await _api.ListGeraeteAsync(cancellationToken);
            return dtos.Select(g => new FeldGeraet { Id = g.Id, Name = g.Name }).ToList();
        }

        /// <summary>
        /// Unlike the data writes, a device registration is never queued: offline it throws, and a
        /// server failure is rethrown. The settings are updated only after the server accepted the
        /// registration.
        /// </summary>
        public async Task RegisterGeraetAsync(string id, string name, CancellationToken cancellationToken = default)
        {
            if (_api == null)
            {
                throw new InvalidOperationException("API ist nicht konfiguriert.");
            }

            try
            {
                await _api.RegisterGeraetAsync(new FieldSyncRegisterGeraetRequest { Id = id, Name = name }, cancellationToken);
            }
            catch (Exception ex)
            {
                FieldSyncLog.Error("Geräteregistrierung fehlgeschlagen.", ex);
                throw new FieldSyncException(
                    "Gerät konnte nicht registriert werden: " + FieldSyncUserMessages.ToUserMessage(ex), ex);
            }

            var registeredAt = DateTime.UtcNow;
            AppSettingsStore.Update(s =>
            {
                s.GeraetId = id;
                s.GeraetName = name;
                s.GeraetRegisteredUtc = registeredAt;
            });
            FieldSyncLog.Info($"Gerät registriert: {name} ({id}).");
        }

        /// <summary>
        /// The order must already be in the in-memory list. The device fields are saved locally
        /// first. With an API, the server's answer then replaces the local copy, or the request is
        /// queued and a FieldSyncException follows. Offline, the change stays local and is not
        /// queued.
        /// </summary>
        public async Task<Auftrag> SetAuftragGeraetAsync(string auftragId, string? geraetId, CancellationToken cancellationToken = default)
        {
            var auftrag = _auftraege.FirstOrDefault(a => a.Id == auftragId)
                ?? throw new InvalidOperationException("Auftrag nicht gefunden.");
            // The device name is looked up from the server's device list. Without an API, with an
            // unreachable server, or with an unknown id, the name becomes null while the id is
            // still set.
            string? geraetName = null;
            try
            {
                geraetName = geraetId == null
                    ? null
                    : (await ListGeraeteAsync(cancellationToken)).FirstOrDefault(g => g.Id == geraetId)?.Name;
            }
            catch (Exception)
            {
                // The assignment below is still stored and, when the server call fails too, queued.
            }
            // Changes the list's own object, so readers holding it see the new device at once.
            auftrag.GeraetId = geraetId;
            auftrag.GeraetName = geraetName;
            _store.UpsertAuftrag(auftrag);

            if (_api != null)
            {
                var request = new FieldSyncSetAuftragGeraetRequest
                {
                    AuftragId = auftragId,
                    GeraetId = geraetId
                };
                try
                {
                    var dto = await _api.SetAuftragGeraetAsync(request, cancellationToken);
                    // The server's answer replaces the local order, including the device name it
                    // reports.
                    var updated = MapAuftrag(dto);
                    _store.UpsertAuftrag(updated);
                    UpsertAuftrag(updated);
                    NotifySyncState();
                    return updated;
                }
                catch (Exception ex)
                {
                    QueuePendingAndRethrow("SetAuftragGeraet", JsonSerializer.Serialize(request, JsonOptions), "Gerätezuweisung", ex);
                }
            }

            // Reached only in offline mode, because QueuePendingAndRethrow throws on every call.
            UpsertAuftrag(auftrag);
            return auftrag;
        }

        public IReadOnlyList<Kunde> AlleKunden => _kunden;
        public IReadOnlyList<Auftrag> AlleAuftraege => _auftraege;
        public IReadOnlyList<AuftragsStation> Stationen => _stationen;
        public IReadOnlyList<Zeiteintrag> Zeiteintraege => _zeiten;

        /// <summary>
        /// Compares local calendar dates, so an entry started at 23:50 yesterday and still running
        /// is not included. Newest start comes first.
        /// </summary>
        public IReadOnlyList<Zeiteintrag> ZeiteintraegeHeute(string mitarbeiter)
        {
            var heute = DateTime.Today;
            return _zeiten.Where(z => z.Mitarbeiter == mitarbeiter && z.Start.Date == heute)
                .OrderByDescending(z => z.Start)
                .ToList();
        }

        /// <summary>
        /// Returns the first entry of this worker whose IstLaufend is true, or null if there is
        /// none.
        /// </summary>
        public Zeiteintrag? LaufendeZeit(string mitarbeiter)
        {
            return _zeiten.FirstOrDefault(z => z.Mitarbeiter == mitarbeiter && z.IstLaufend);
        }

        /// <summary>
        /// If the worker already has a running entry, that entry is returned and no second one is
        /// started. With an API, the server creates the entry. Offline, a local entry with a fresh
        /// Guid is stored and not queued.
        /// </summary>
        public async Task<Zeiteintrag> StartZeitAsync(
            string mitarbeiter,
            ZeitArt art,
            string? auftragId,
            string? auftragNummer,
            string? notiz,
            CancellationToken cancellationToken = default)
        {
            var laufend = LaufendeZeit(mitarbeiter);
            if (laufend != null)
            {
                return laufend;
            }

            if (_api != null)
            {
                var request = new FieldSyncStartZeitRequest
                {
                    Id = Guid.NewGuid(),
                    Mitarbeiter = mitarbeiter,
                    Art = art,
                    AuftragId = auftragId,
                    AuftragNummer = auftragNummer,
                    Notiz = notiz
                };
                try
                {
                    // The server's entry goes into the store and the list under its own id.
                    var dto = await _api.StartZeitAsync(request, cancellationToken);
                    var eintrag = MapZeit(dto);
                    _store.UpsertZeit(eintrag);
                    UpsertZeit(eintrag);
                    NotifySyncState();
                    return eintrag;
                }
                catch (Exception ex)
                {
                    // When the server call fails, an entry with the request's Id is stored so
                    // tracking runs offline. The queued request carries the same Id, so the
                    // server creates this entry on replay, and its answer replaces this one in place.
                    var local = new Zeiteintrag
                    {
                        Id = request.Id,
                        Mitarbeiter = mitarbeiter,
                        Start = DateTime.Now,
                        Art = art,
                        AuftragId = auftragId,
                        AuftragNummer = auftragNummer,
                        Notiz = notiz
                    };
                    _store.UpsertZeit(local);
                    UpsertZeit(local);
                    // Keeps the local entry in place and throws, so the code below runs only in
                    // offline mode.
                    QueuePendingAndRethrow("StartZeit", JsonSerializer.Serialize(request, JsonOptions), "Zeiterfassung starten", ex);
                }
            }

            var nurLokal = new Zeiteintrag
            {
                Id = Guid.NewGuid(),
                Mitarbeiter = mitarbeiter,
                Start = DateTime.Now,
                Art = art,
                AuftragId = auftragId,
                AuftragNummer = auftragNummer,
                Notiz = notiz
            };
            _store.UpsertZeit(nurLokal);
            UpsertZeit(nurLokal);
            return nurLokal;
        }

        /// <summary>
        /// Offline, and on a failed server call, the running entry (if any) gets the current local
        /// time as its end. Because laufend is the list's own object, setting Ende updates the list
        /// directly and only the store needs the upsert. With no running entry offline, nothing
        /// happens.
        /// </summary>
        public async Task StopZeitAsync(string mitarbeiter, CancellationToken cancellationToken = default)
        {
            var laufend = LaufendeZeit(mitarbeiter);
            if (_api != null)
            {
                var request = new FieldSyncStopZeitRequest { Mitarbeiter = mitarbeiter };
                try
                {
                    var dto = await _api.StopZeitAsync(request, cancellationToken);
                    // A null answer means the server returned no stopped entry; the local running
                    // entry is then ended with the device's clock.
                    if (dto != null)
                    {
                        var eintrag = MapZeit(dto);
                        _store.UpsertZeit(eintrag);
                        UpsertZeit(eintrag);
                    }
                    else if (laufend != null)
                    {
                        laufend.Ende = DateTime.Now;
                        _store.UpsertZeit(laufend);
                    }
                    NotifySyncState();
                    return;
                }
                catch (Exception ex)
                {
                    // The queued request carries only the worker name, not the entry id or the end
                    // time set here.
                    if (laufend != null)
                    {
                        laufend.Ende = DateTime.Now;
                        _store.UpsertZeit(laufend);
                    }
                    QueuePendingAndRethrow("StopZeit", JsonSerializer.Serialize(request, JsonOptions), "Zeiterfassung beenden", ex);
                }
            }

            if (laufend != null)
            {
                laufend.Ende = DateTime.Now;
                _store.UpsertZeit(laufend);
            }
        }

        /// <summary>
        /// Only finished entries of the given order count; a null worker sums all workers. Rüst and
        /// Fahrt go to their own totals, and every other kind counts as work. Example: Arbeit
        /// 08:00–09:30, Fahrt 09:30–10:00 and a running entry give Arbeitszeit 1:30, Fahrzeit 0:30,
        /// Ruestzeit 0; the running entry is skipped.
        /// </summary>
        public AuftragZeitSummen SummenForAuftrag(string auftragId, string? mitarbeiter)
        {
            var abgeschlossen = _zeiten.Where(z => z.AuftragId == auftragId && z.Ende != null && (mitarbeiter == null || z.Mitarbeiter == mitarbeiter));
            var arbeit = TimeSpan.Zero;
            var fahrt = TimeSpan.Zero;
            var ruest = TimeSpan.Zero;
            foreach (var eintrag in abgeschlossen)
            {
                // Both times are local, since MapZeit converts server UTC values before they reach
                // the list.
                var spanne = eintrag.Ende!.Value - eintrag.Start;
                switch (eintrag.Art)
                {
                    case ZeitArt.Ruest:
                        ruest += spanne;
                        break;
                    case ZeitArt.Fahrt:
                        fahrt += spanne;
                        break;
                    default:
                        arbeit += spanne;
                        break;
                }
            }

            return new AuftragZeitSummen { Arbeitszeit = arbeit, Fahrzeit = fahrt, Ruestzeit = ruest };
        }

        /// <summary>
        /// The same new Guid names the handover in the server request, the offline copy and the
        /// queued request, so a replay creates the entry with the id already stored locally.
        /// Whenever the handover is kept locally, the passed-in order is marked Abgeschlossen.
        /// </summary>
        public async Task<AuftragsAbgabe> SpeichereAuftragsabgabeAsync(
            Auftrag auftrag,
            string mitarbeiter,
            string taetigkeit,
            AuftragZeitSummen summen,
            byte[] unterschriftPng,
            CancellationToken cancellationToken = default)
        {
            var abgabeId = Guid.NewGuid();
            var zeitpunktLocal = DateTime.Now;

            if (_api != null)
            {
                var request = new FieldSyncCreateAuftragsabgabeRequest
                {
                    Id = abgabeId,
                    AuftragId = auftrag.Id,
                    AuftragNummer = auftrag.Nummer,
                    Mitarbeiter = mitarbeiter,
                    Taetigkeit = taetigkeit,
                    ArbeitszeitSekunden = (long)summen.Arbeitszeit.TotalSeconds,
                    FahrzeitSekunden = (long)summen.Fahrzeit.TotalSeconds,
                    RuestzeitSekunden = (long)summen.Ruestzeit.TotalSeconds,
                    UnterschriftPngBase64 = Convert.ToBase64String(unterschriftPng),
                    ZeitpunktUtc = zeitpunktLocal.ToUniversalTime()
                };
                try
                {
                    var dto = await _api.CreateAuftragsabgabeAsync(request, cancellationToken);
                    // The server returns both the handover and the updated order, and both replace
                    // the local copies.
                    var abgabe = MapAbgabe(dto.Abgabe);
                    var updatedAuftrag = MapAuftrag(dto.Auftrag);
                    _store.UpsertAbgabe(abgabe);
                    _store.UpsertAuftrag(updatedAuftrag);
                    UpsertAbgabe(abgabe);
                    UpsertAuftrag(updatedAuftrag);
                    NotifySyncState();
                    return abgabe;
                }
                catch (Exception ex)
                {
                    var abgabe = BuildLocalAbgabe(abgabeId, auftrag, mitarbeiter, taetigkeit, summen, unterschriftPng, zeitpunktLocal);
                    _store.UpsertAbgabe(abgabe);
                    // Changes the caller's Auftrag object, which then replaces the list entry with
                    // the same id.
                    auftrag.Status = AuftragStatus.Abgeschlossen;
                    _store.UpsertAuftrag(auftrag);
                    UpsertAbgabe(abgabe);
                    UpsertAuftrag(auftrag);
                    QueuePendingAndRethrow("CreateAbgabe", JsonSerializer.Serialize(request, JsonOptions), "Auftragsabgabe speichern", ex);
                }
            }

            // Offline path: same local handover and status change as in the failure branch, but
            // nothing is queued.
            var nurLokal = BuildLocalAbgabe(abgabeId, auftrag, mitarbeiter, taetigkeit, summen, unterschriftPng, zeitpunktLocal);
            _store.UpsertAbgabe(nurLokal);
            auftrag.Status = AuftragStatus.Abgeschlossen;
            _store.UpsertAuftrag(auftrag);
            UpsertAbgabe(nurLokal);
            UpsertAuftrag(auftrag);
            return nurLokal;
        }

        public IReadOnlyList<AuftragsAbgabe> Auftragsabgaben => _abgaben;

        /// <summary>
        /// Takes the newest handover for the order by Zeitpunkt, or null if there is none; ids are
        /// compared ordinally.
        /// </summary>
        public AuftragsAbgabe? GetAbgabeForAuftrag(string auftragId)
        {
            return _abgaben
                .Where(a => string.Equals(a.AuftragId, auftragId, StringComparison.Ordinal))
                .OrderByDescending(a => a.Zeitpunkt)
                .FirstOrDefault();
        }

        public bool IsAuftragAbgeschlossen(string? auftragId)
        {
            // Blank ids and ids not in the list both give false.
            if (string.IsNullOrWhiteSpace(auftragId))
            {
                return false;
            }

            return _auftraege.FirstOrDefault(a => a.Id == auftragId)?.Status == AuftragStatus.Abgeschlossen;
        }

        /// <summary>
        /// The customer is stored and listed before the server is asked, so it exists even if the
        /// call fails. With an API, the server's answer then replaces it, or the request is queued.
        /// Offline, it stays local without being queued.
        /// </summary>
        public async Task<Kunde> AnlegenKundeAsync(
            string name,
            string strasse,
            string plz,
            string ort,
            string? telefon,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Kundenname ist erforderlich.");
            }

            // The N format gives 32 hex digits without hyphens, and the slice keeps 12 characters:
            // "ku-" plus the first 9 hex digits. The same id is sent to the server, so its answer
            // replaces the local entry in place when the server keeps that id.
            var localId = $"ku-{Guid.NewGuid():N}"[..12];
            var local = new Kunde
            {
                Id = localId,
                Name = name.Trim(),
                Strasse = strasse.Trim(),
                Plz = plz.Trim(),
                Ort = ort.Trim(),
                Telefon = string.IsNullOrWhiteSpace(telefon) ? null : telefon.Trim()
            };
            _store.UpsertKunde(local);
            UpsertKunde(local);

            if (_api != null)
            {
                var request = new FieldSyncCreateKundeRequest
                {
                    Id = localId,
                    Name = local.Name,
                    Strasse = local.Strasse,
                    Plz = local.Plz,
                    Ort = local.Ort,
                    Telefon = local.Telefon
                };
                try
                {
                    var dto = await _api.CreateKundeAsync(request, cancellationToken);
                    var kunde = MapKunde(dto);
                    _store.UpsertKunde(kunde);
                    UpsertKunde(kunde);
                    NotifySyncState();
                    return kunde;
                }
                catch (Exception ex)
                {
                    QueuePendingAndRethrow("CreateKunde", JsonSerializer.Serialize(request, JsonOptions), "Kunde anlegen", ex);
                }
            }

            return local;
        }

        /// <summary>
        /// The number is required and is checked for duplicates against the in-memory list only.
        /// The customer must be in the list, and its current name is copied into the order. The
        /// order is saved locally before the server call, and a failed call queues it.
        /// </summary>
        public async Task<Auftrag> AnlegenAuftragAsync(
            string nummer,
            string kundeId,
            string beschreibung,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(nummer))
            {
                throw new ArgumentException("Auftragsnummer ist erforderlich.");
            }

            var kunde = _kunden.FirstOrDefault(k => k.Id == kundeId)
                ?? throw new InvalidOperationException("Kunde nicht gefunden.");

            // Compares case-insensitively against the trimmed input, so "ao-1001" clashes with an
            // existing "AO-1001".
            if (_auftraege.Any(a => a.Nummer.Equals(nummer.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Auftragsnummer existiert bereits.");
            }

            // "ao-" plus the first 11 hex digits of the Guid, 14 characters in total; this id is
            // also sent to the server.
            var localId = $"ao-{Guid.NewGuid():N}"[..14];
            var local = new Auftrag
            {
                Id = localId,
                Nummer = nummer.Trim(),
                KundeId = kunde.Id,
                Kunde = kunde.Name,
                Beschreibung = beschreibung.Trim(),
                Status = AuftragStatus.Offen,
                StationIds = Array.Empty<string>()
            };
            _store.UpsertAuftrag(local);
            UpsertAuftrag(local);

            if (_api != null)
            {
                var request = new FieldSyncCreateAuftragRequest
                {
                    Id = localId,
                    Nummer = local.Nummer,
                    KundeId = local.KundeId,
                    Beschreibung = local.Beschreibung
                };
                try
                {
                    var dto = await _api.CreateAuftragAsync(request, cancellationToken);
                    var auftrag = MapAuftrag(dto);
                    _store.UpsertAuftrag(auftrag);
                    UpsertAuftrag(auftrag);
                    NotifySyncState();
                    return auftrag;
                }
                catch (Exception ex)
                {
                    QueuePendingAndRethrow("CreateAuftrag", JsonSerializer.Serialize(request, JsonOptions), "Auftrag anlegen", ex);
                }
            }

            return local;
        }

        /// <summary>
        /// Builds a new Auftrag instead of changing the existing one, and copies over the status,
        /// device and stations the form does not edit. The duplicate check skips the order itself,
        /// so keeping its own number is allowed.
        /// </summary>
        public async Task<Auftrag> AktualisiereAuftragAsync(
            string auftragId,
            string nummer,
            string kundeId,
            string beschreibung,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(auftragId))
            {
                throw new ArgumentException("AuftragId ist erforderlich.");
            }

            if (string.IsNullOrWhiteSpace(nummer))
            {
                throw new ArgumentException("Auftragsnummer ist erforderlich.");
            }

            var bestehend = _auftraege.FirstOrDefault(a => a.Id == auftragId)
                ?? throw new InvalidOperationException("Auftrag nicht gefunden.");

            var kunde = _kunden.FirstOrDefault(k => k.Id == kundeId)
                ?? throw new InvalidOperationException("Kunde nicht gefunden.");

            if (_auftraege.Any(a => a.Id != auftragId && a.Nummer.Equals(nummer.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Auftragsnummer existiert bereits.");
            }

            var local = new Auftrag
            {
                Id = bestehend.Id,
                Nummer = nummer.Trim(),
                KundeId = kunde.Id,
                Kunde = kunde.Name,
                Beschreibung = beschreibung.Trim(),
                Status = bestehend.Status,
                GeraetId = bestehend.GeraetId,
                GeraetName = bestehend.GeraetName,
                StationIds = bestehend.StationIds
            };
            _store.UpsertAuftrag(local);
            UpsertAuftrag(local);

            if (_api != null)
            {
                var request = new FieldSyncUpdateAuftragRequest
                {
                    Id = local.Id,
                    Nummer = local.Nummer,
                    KundeId = local.KundeId,
                    Beschreibung = local.Beschreibung
                };
                try
                {
                    var dto = await _api.UpdateAuftragAsync(request, cancellationToken);
                    var auftrag = MapAuftrag(dto);
                    // The device fields from the local copy overwrite whatever the update answer
                    // carries; SetAuftragGeraetAsync is the path that changes them.
                    auftrag.GeraetId = local.GeraetId;
                    auftrag.GeraetName = local.GeraetName;
                    _store.UpsertAuftrag(auftrag);
                    UpsertAuftrag(auftrag);
                    NotifySyncState();
                    return auftrag;
                }
                catch (Exception ex)
                {
                    QueuePendingAndRethrow("UpdateAuftrag", JsonSerializer.Serialize(request, JsonOptions), "Auftrag bearbeiten", ex);
                }
            }

            return local;
        }

        /// <summary>
        /// Creates the order when auftragId is blank and updates it otherwise, then sets the device
        /// only if it differs. Validation errors from create or update propagate at once. A
        /// FieldSyncException there means the order was saved locally and queued.
        /// </summary>
        public async Task<Auftrag> SpeichereAuftragAsync(
            string? auftragId,
            string nummer,
            string kundeId,
            string beschreibung,
            string? geraetId,
            CancellationToken cancellationToken = default)
        {
            Auftrag auftrag;
            FieldSyncException? nurLokalGespeichert = null;
            try
            {
                if (string.IsNullOrWhiteSpace(auftragId))
                {
                    auftrag = await AnlegenAuftragAsync(nummer, kundeId, beschreibung, cancellationToken);
                }
                else
                {
                    auftrag = await AktualisiereAuftragAsync(auftragId, nummer, kundeId, beschreibung, cancellationToken);
                }
            }
            catch (FieldSyncException ex)
            {
                // The save is stored locally and queued; the device step still runs on that copy,
                // and the save's failure is reported afterwards.
                nurLokalGespeichert = ex;
                // The locally saved order is found by its trimmed number, which the duplicate
                // check keeps unique in the list.
                auftrag = _auftraege.First(a => a.Nummer == nummer.Trim());
            }

            // Ordinal comparison; null against null counts as equal, so an order without a device
            // and no requested device skips the call.
            if (!string.Equals(auftrag.GeraetId, geraetId, StringComparison.Ordinal))
            {
                try
                {
                    auftrag = await SetAuftragGeraetAsync(auftrag.Id, geraetId, cancellationToken);
                }
                catch (FieldSyncException) when (nurLokalGespeichert != null)
                {
                    // The device change is queued behind the save; the save's failure follows.
                }
            }

            // With a successful save, a device failure has already propagated from the call above;
            // only a save failure is rethrown here.
            if (nurLokalGespeichert != null)
            {
                throw nurLokalGespeichert;
            }

            return auftrag;
        }

        /// <summary>
        /// Suggests the highest numeric order number plus one. Example: "AO-1005" and "X-7" give
        /// 1005 and 0, so the suggestion is "AO-1006". An empty list gives "AO-1001". If no number
        /// parses, the maximum is 0 and the result is "AO-1".
        /// </summary>
        public string NaechsteAuftragsnummerVorschlag()
        {
            var max = _auftraege.Select(ParseAuftragsNummer).DefaultIfEmpty(1000).Max();
            return $"AO-{max + 1}";
        }

        private static int ParseAuftragsNummer(Auftrag auftrag)
        {
            // Removes "AO-" anywhere in the number, ignoring case, so "ao-42" gives 42. "AO-12A"
            // does not parse and gives 0.
            if (!int.TryParse(auftrag.Nummer.Replace("AO-", "", StringComparison.OrdinalIgnoreCase).Trim(), out var n))
            {
                return 0;
            }

            return n;
        }

        /// <summary>
        /// Builds a new list on every read, newest confirmation first.
        /// </summary>
        public IReadOnlyList<AuftragsBestaetigung> Bestaetigungen =>
            _bestaetigungen.OrderByDescending(b => b.Zeitpunkt).ToList();

        /// <summary>
        /// The order and the station must both exist, and the station must be listed in the order's
        /// StationIds. The station is marked as working on this order, an open order becomes
        /// InBearbeitung (other statuses stay), and the confirmation is added. All of this changes
        /// only the in-memory objects.
        /// </summary>
        public AuftragsBestaetigung Bestaetigen(string auftragId, string stationId, string? mitarbeiter, string? kommentar)
        {
            var auftrag = _auftraege.FirstOrDefault(a => a.Id == auftragId)
                ?? throw new InvalidOperationException("Auftrag nicht gefunden.");
            var station = _stationen.FirstOrDefault(s => s.Id == stationId)
                ?? throw new InvalidOperationException("Station nicht gefunden.");

            if (!auftrag.StationIds.Contains(stationId))
            {
                throw new InvalidOperationException("Station gehört nicht zu diesem Auftrag.");
            }

            station.AktuellerAuftragId = auftragId;
            if (auftrag.Status == AuftragStatus.Offen)
            {
                auftrag.Status = AuftragStatus.InBearbeitung;
            }

            var best = new AuftragsBestaetigung
            {
                AuftragId = auftrag.Id,
                AuftragNummer = auftrag.Nummer,
                StationId = station.Id,
                StationName = station.Name,
                Zeitpunkt = DateTime.Now,
                Mitarbeiter = mitarbeiter,
                Kommentar = kommentar
            };
            _bestaetigungen.Add(best);
            return best;
        }

        /// <summary>
        /// Lookups in the in-memory lists; each returns null when no entry has the id.
        /// </summary>
        public Auftrag? GetAuftrag(string id) => _auftraege.FirstOrDefault(a => a.Id == id);
        public Kunde? GetKunde(string id) => _kunden.FirstOrDefault(k => k.Id == id);
        public Kunde? GetKundeForAuftrag(Auftrag auftrag) => GetKunde(auftrag.KundeId);
        public AuftragsStation? GetStation(string id) => _stationen.FirstOrDefault(s => s.Id == id);

        public void Dispose()
        {
            // The store and semaphore are disposed even when no API client exists.
            _api?.Dispose();
            _store.Dispose();
            _syncGate.Dispose();
        }

        /// <summary>
        /// The store is cleared only after the full pull has returned, so a failed request leaves
        /// the local data untouched. The server's timestamp, not the device clock, is saved as the
        /// next "since" value in three places: the field, the store and the app settings.
        /// </summary>
        private async Task<FieldSyncPullResponse> PullAndMergeAsync(string? mitarbeiter, string? geraetId, CancellationToken cancellationToken)
        {
            var fullSync = NeedsFullPull();
            FieldSyncLog.Info(fullSync
                ? "Vollständiger Pull vom Server."
                : $"Inkrementeller Pull seit {_lastSyncUtc:O}.");

            // The worker name is sent only on Android; on other platforms the pull is not narrowed
            // to one worker.
            var contextMitarbeiter = ServiceLocator.IsAndroid ? mitarbeiter : null;
            var pull = await _api!.PullAsync(fullSync ? null : _lastSyncUtc, contextMitarbeiter, geraetId, cancellationToken);

            if (fullSync)
            {
                _store.ClearFieldData();
            }

            MergePullIntoStore(pull);

            // Checked after the merge. An incremental pull that returned nothing into an empty
            // store is retried as a full pull, so a store emptied after the last sync is refilled.
            var hatLokaleDaten = _store.LoadKunden().Count > 0 || _store.LoadAuftraege().Count > 0;
            var inkrementellLeer = pull.Kunden.Count == 0 && pull.Auftraege.Count == 0;
            if (!fullSync && !hatLokaleDaten && inkrementellLeer)
            {
                FieldSyncLog.Warn("Inkrementeller Pull lieferte keine Daten bei leerem lokalen Bestand – Vollabgleich wird wiederholt.");
                _lastSyncUtc = null;
                pull = await _api.PullAsync(null, contextMitarbeiter, geraetId, cancellationToken);
                _store.ClearFieldData();
                MergePullIntoStore(pull);
            }

            FieldSyncLog.Info($"Pull OK: {pull.Kunden.Count} Kunden, {pull.Auftraege.Count} Aufträge, {pull.Zeiteintraege.Count} Zeiten, {pull.Auftragsabgaben.Count} Abgaben.");
            _lastSyncUtc = pull.ServerUtc;
            _store.SetLastPullUtc(pull.ServerUtc);
            AppSettingsStore.Update(s => { s.FieldDataLastSyncUtc = pull.ServerUtc; });
            return pull;
        }

        private bool NeedsFullPull()
        {
            if (_lastSyncUtc == null)
            {
                return true;
            }

            var hatLokaleDaten = _store.LoadKunden().Count > 0 || _store.LoadAuftraege().Count > 0;
            if (!hatLokaleDaten)
            {
                FieldSyncLog.Info("Vollständiger Pull erzwungen: lokale Datenbank leer, aber letzter Sync-Zeitpunkt ist gesetzt.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Upserts each pulled entity by id. Entries missing from the response stay as they are, so
        /// only the clearing before a full pull removes local data.
        /// </summary>
        private void MergePullIntoStore(FieldSyncPullResponse pull)
        {
            foreach (var kunde in pull.Kunden)
            {
                _store.UpsertKunde(MapKunde(kunde));
            }

            foreach (var auftrag in pull.Auftraege)
            {
                _store.UpsertAuftrag(MapAuftrag(auftrag));
            }

            foreach (var zeit in pull.Zeiteintraege)
            {
                _store.UpsertZeit(MapZeit(zeit));
            }

            foreach (var abgabe in pull.Auftragsabgaben)
            {
                _store.UpsertAbgabe(MapAbgabe(abgabe));
            }
        }

        /// <summary>
        /// Replays queued operations in the order the store lists them. Each operation is removed
        /// only after the server's answer has been stored. The first failure, including an unknown
        /// operation type, throws and leaves it and all later operations queued for the next sync.
        /// </summary>
        private async Task FlushPendingOpsAsync(CancellationToken cancellationToken)
        {
            if (_api == null)
            {
                return;
            }

            foreach (var op in _store.ListPendingOps())
            {
                var label = FieldSyncUserMessages.DescribePendingOp(op);
                try
                {
                    switch (op.OpType)
                    {
                        case "CreateKunde":
                        {
                            var request = JsonSerializer.Deserialize<FieldSyncCreateKundeRequest>(op.PayloadJson, JsonOptions)!;
                            var dto = await _api.CreateKundeAsync(request, cancellationToken);
                            _store.UpsertKunde(MapKunde(dto));
                            _store.RemovePendingOp(op.Id);
                            break;
                        }
                        case "CreateAuftrag":
                        {
                            var request = JsonSerializer.Deserialize<FieldSyncCreateAuftragRequest>(op.PayloadJson, JsonOptions)!;
                            var dto = await _api.CreateAuftragAsync(request, cancellationToken);
                            _store.UpsertAuftrag(MapAuftrag(dto));
                            _store.RemovePendingOp(op.Id);
                            break;
                        }
                        case "UpdateAuftrag":
                        {
                            var request = JsonSerializer.Deserialize<FieldSyncUpdateAuftragRequest>(op.PayloadJson, JsonOptions)!;
                            var dto = await _api.UpdateAuftragAsync(request, cancellationToken);
                            _store.UpsertAuftrag(MapAuftrag(dto));
                            _store.RemovePendingOp(op.Id);
                            break;
                        }
                        case "SetAuftragGeraet":
                        {
                            var request = JsonSerializer.Deserialize<FieldSyncSetAuftragGeraetRequest>(op.PayloadJson, JsonOptions)!;
                            var dto = await _api.SetAuftragGeraetAsync(request, cancellationToken);
                            _store.UpsertAuftrag(MapAuftrag(dto));
                            _store.RemovePendingOp(op.Id);
                            break;
                        }
                        case "StartZeit":
                        {
                            // The request keeps the Id of the locally created entry, so the
                            // server's answer replaces that entry in the store.
                            var request = JsonSerializer.Deserialize<FieldSyncStartZeitRequest>(op.PayloadJson, JsonOptions)!;
                            var dto = await _api.StartZeitAsync(request, cancellationToken);
                            _store.UpsertZeit(MapZeit(dto));
                            _store.RemovePendingOp(op.Id);
                            break;
                        }
                        case "StopZeit":
                        {
                            var request = JsonSerializer.Deserialize<FieldSyncStopZeitRequest>(op.PayloadJson, JsonOptions)!;
                            var dto = await _api.StopZeitAsync(request, cancellationToken);
                            if (dto != null)
                            {
                                _store.UpsertZeit(MapZeit(dto));
                            }
                            // A null answer still removes the operation, since there is nothing
                            // left to stop on the server.
                            _store.RemovePendingOp(op.Id);
                            break;
                        }
                        case "CreateAbgabe":
                        {
                            var request = JsonSerializer.Deserialize<FieldSyncCreateAuftragsabgabeRequest>(op.PayloadJson, JsonOptions)!;
                            var dto = await _api.CreateAuftragsabgabeAsync(request, cancellationToken);
                            // Only the store is updated here; SyncCoreAsync reloads the lists
                            // afterwards.
                            _store.UpsertAbgabe(MapAbgabe(dto.Abgabe));
                            _store.UpsertAuftrag(MapAuftrag(dto.Auftrag));
                            _store.RemovePendingOp(op.Id);
                            break;
                        }
                        default:
                            FieldSyncLog.Error($"Unbekannte ausstehende Operation #{op.Id}: {op.OpType}");
                            throw new InvalidOperationException(
                                $"Ausstehende Änderung „{op.OpType}“ wird nicht unterstützt. Bitte App aktualisieren.");
                    }

                    FieldSyncLog.Info($"Upload OK: {label} (Op #{op.Id}).");
                }
                catch (Exception ex)
                {
                    var message = label + " fehlgeschlagen: " + FieldSyncUserMessages.ToUserMessage(ex);
                    FieldSyncLog.Error($"Upload fehlgeschlagen: {label} (Op #{op.Id})", ex);
                    throw new FieldSyncException(message, ex);
                }
            }
        }

        private string PendingToolTip()
        {
            var n = _store.PendingOpCount();
            // Picks singular or plural text: 1 gives "1 Änderung wartet…", 3 gives "3 Änderungen
            // warten…".
            return n == 1
                ? "1 Änderung wartet auf Upload zum Server."
                : $"{n} Änderungen warten auf Upload zum Server.";
        }

        private string ErrorToolTip()
        {
            // Adds the log hint on a new line; the generic text is used only when no message is
            // stored.
            return (_lastSyncError ?? "Sync-Fehler") + Environment.NewLine + FieldSyncUserMessages.LogHint;
        }

        /// <summary>
        /// Always throws. The operation is queued before the exception, so it survives even though
        /// the caller's action fails. Callers rely on this: their code after the catch block runs
        /// only in offline mode.
        /// </summary>
        private void QueuePendingAndRethrow(string opType, string payloadJson, string actionLabel, Exception ex)
        {
            _store.EnqueuePendingOp(opType, payloadJson);
            FieldSyncLog.Warn($"{actionLabel}: Serverfehler, Änderung in Outbox (Typ={opType}).", ex);
            NotifySyncState();
            throw new FieldSyncException(
                actionLabel + " fehlgeschlagen: " + FieldSyncUserMessages.ToUserMessage(ex)
                + " Die Daten sind lokal gespeichert und werden beim nächsten erfolgreichen Sync übertragen.", ex);
        }

        /// <summary>
        /// Replaces the four lists with fresh copies from the store; stations and confirmations are
        /// left as they are. Objects handed out earlier are no longer the ones in the lists.
        /// </summary>
        private void ReloadFromStore()
        {
            _kunden.Clear();
            _kunden.AddRange(_store.LoadKunden());
            _auftraege.Clear();
            _auftraege.AddRange(_store.LoadAuftraege());
            _zeiten.Clear();
            _zeiten.AddRange(_store.LoadZeiten());
            _abgaben.Clear();
            _abgaben.AddRange(_store.LoadAbgaben());
        }

        private static string? ResolvePullGeraetId()
        {
            // Outside Android, no device id is sent with the pull.
            if (!ServiceLocator.IsAndroid)
            {
                return null;
            }

            var settings = AppSettingsStore.Load();
            // A blank setting gives null; otherwise the id is trimmed.
            return string.IsNullOrWhiteSpace(settings.GeraetId)
                ? null
                : settings.GeraetId.Trim();
        }

        private void NotifySyncState()
        {
            SyncStateChanged?.Invoke();
        }

        /// <summary>
        /// Builds the handover kept on the device, with local capture time, the exact TimeSpans and
        /// the raw signature bytes.
        /// </summary>
        private static AuftragsAbgabe BuildLocalAbgabe(
            Guid abgabeId,
            Auftrag auftrag,
            string mitarbeiter,
            string taetigkeit,
            AuftragZeitSummen summen,
            byte[] unterschriftPng,
            DateTime zeitpunktLocal)
            => new()
            {
                Id = abgabeId,
                AuftragId = auftrag.Id,
                AuftragNummer = auftrag.Nummer,
                Mitarbeiter = mitarbeiter,
                Taetigkeit = taetigkeit,
                Arbeitszeit = summen.Arbeitszeit,
                Fahrzeit = summen.Fahrzeit,
                Ruestzeit = summen.Ruestzeit,
                UnterschriftPng = unterschriftPng,
                Zeitpunkt = zeitpunktLocal
            };

        /// <summary>
        /// Replaces the entry with the same id in place, keeping its position, or appends it. Only
        /// the list changes; callers upsert the store separately. The three helpers below work the
        /// same way for their lists.
        /// </summary>
        private void UpsertKunde(Kunde kunde)
        {
            var idx = _kunden.FindIndex(k => k.Id == kunde.Id);
            if (idx >= 0)
            {
                _kunden[idx] = kunde;
            }
            else
            {
                _kunden.Add(kunde);
            }
        }

        private void UpsertAuftrag(Auftrag auftrag)
        {
            var idx = _auftraege.FindIndex(a => a.Id == auftrag.Id);
            if (idx >= 0)
            {
                _auftraege[idx] = auftrag;
            }
            else
            {
                _auftraege.Add(auftrag);
            }
        }

        /// <summary>
        /// An offline-started entry and the server's answer share an id here, so the answer
        /// replaces the local entry instead of duplicating it.
        /// </summary>
        private void UpsertZeit(Zeiteintrag zeit)
        {
            var idx = _zeiten.FindIndex(z => z.Id == zeit.Id);
            if (idx >= 0)
            {
                _zeiten[idx] = zeit;
            }
            else
            {
                _zeiten.Add(zeit);
            }
        }

        private void UpsertAbgabe(AuftragsAbgabe abgabe)
        {
            var idx = _abgaben.FindIndex(a => a.Id == abgabe.Id);
            if (idx >= 0)
            {
                _abgaben[idx] = abgabe;
            }
            else
            {
                _abgaben.Add(abgabe);
            }
        }

        private static Kunde MapKunde(FieldSyncKundeDto dto)
            => new()
            {
                Id = dto.Id,
                Name = dto.Name,
                Strasse = dto.Strasse,
                Plz = dto.Plz,
                Ort = dto.Ort,
                Telefon = dto.Telefon
            };

        /// <summary>
        /// Pulled and server-returned orders always get an empty StationIds array.
        /// </summary>
        private static Auftrag MapAuftrag(FieldSyncAuftragDto dto)
            => new()
            {
                Id = dto.Id,
                Nummer = dto.Nummer,
                KundeId = dto.KundeId,
                Kunde = dto.KundeName,
                Beschreibung = dto.Beschreibung,
                Status = dto.Status,
                GeraetId = dto.GeraetId,
                GeraetName = dto.GeraetName,
                StationIds = Array.Empty<string>()
            };

        /// <summary>
        /// Converts both times from UTC to local; a null end stays null.
        /// </summary>
        private static Zeiteintrag MapZeit(FieldSyncZeiteintragDto dto)
            => new()
            {
                Id = dto.Id,
                Mitarbeiter = dto.Mitarbeiter,
                Art = dto.Art,
                Start = ToLocal(dto.StartUtc),
                Ende = dto.EndeUtc == null ? null : ToLocal(dto.EndeUtc.Value),
                AuftragId = dto.AuftragId,
                AuftragNummer = dto.AuftragNummer,
                Notiz = dto.Notiz
            };

        /// <summary>
        /// SpecifyKind marks the value as UTC whatever Kind the deserializer set, so ToLocalTime
        /// converts it; a value marked Local would otherwise come back unchanged.
        /// </summary>
        private static DateTime ToLocal(DateTime utc)
            => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

        private static AuftragsAbgabe MapAbgabe(FieldSyncAuftragsabgabeDto dto)
        {
            byte[] unterschrift;
            // Invalid or missing Base64 leaves an empty signature instead of failing the whole
            // pull or upload.
            try
            {
                unterschrift = Convert.FromBase64String(dto.UnterschriftPngBase64);
            }
            catch
            {
                unterschrift = Array.Empty<byte>();
            }

            return new AuftragsAbgabe
            {
                Id = dto.Id,
                AuftragId = dto.AuftragId,
                AuftragNummer = dto.AuftragNummer,
                Mitarbeiter = dto.Mitarbeiter,
                Taetigkeit = dto.Taetigkeit,
                Arbeitszeit = TimeSpan.FromSeconds(dto.ArbeitszeitSekunden),
                Fahrzeit = TimeSpan.FromSeconds(dto.FahrzeitSekunden),
                Ruestzeit = TimeSpan.FromSeconds(dto.RuestzeitSekunden),
                UnterschriftPng = unterschrift,
                Zeitpunkt = ToLocal(dto.ZeitpunktUtc)
            };
        }
    }
}
