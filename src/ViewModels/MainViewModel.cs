using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxveVio.Base;
using IxveVio.Helper;
using IxveVio.Models;
using IxveVio.Services;

namespace IxveVio.ViewModels;

public record ZeitArtOption(ZeitArt Art, string Label);

public partial class MainViewModel : ViewModelBase
{
    /// <summary>Below this width the order list and the detail are shown one at a time.</summary>
    private const double CompactWidth = 900;

    private readonly FieldDataService _data = new();
    private Func<byte[]?>? _captureSignature;
    private Action? _clearSignature;
    private byte[]? _unterschrift;
    private bool _reloading;
    private int _toastVersion;

    public MainViewModel()
    {
        Login.LoggedIn += name => _ = OnLoggedInAsync(name);
        Login.ServerSettingsRequested += OpenServerSettings;
        _data.SyncStateChanged += () => Dispatcher.UIThread.Post(RaiseSyncState);
        ThemeManager.Instance.ThemesReloaded += (_, _) => RefreshThemes();
        ThemeManager.Instance.ThemeChanged += (_, _) => RefreshThemes();
        SelectedZeitArt = ZeitArtOptions[0];
        RefreshThemes();
        ReloadLists();
    }

    public LoginViewModel Login { get; } = new();

    [ObservableProperty]
    private string _mitarbeiter = "";

    [ObservableProperty]
    private bool _isAppVisible;

    public bool IsAndroidApp => ServiceLocator.IsAndroid;

    // ---- Layout -------------------------------------------------------------------------------

    [ObservableProperty]
    private bool _isCompact;

    [ObservableProperty]
    private bool _isDetailOpen;

    public bool IsListPaneVisible => !IsCompact || !IsDetailOpen;
    public bool IsDetailPaneVisible => !IsCompact || IsDetailOpen;
    public double ListPaneWidth => IsCompact ? double.NaN : 340;
    public int ListColumnSpan => IsCompact ? 2 : 1;

    public void RefreshAppSectionVisibility()
    {
        OnPropertyChanged(nameof(IsListPaneVisible));
        OnPropertyChanged(nameof(IsDetailPaneVisible));
        OnPropertyChanged(nameof(ListPaneWidth));
        OnPropertyChanged(nameof(ListColumnSpan));
    }

    public void UpdateViewport(double width, double height)
    {
        IsCompact = IsAndroidApp || (width > 0 && width < CompactWidth);
        RefreshAppSectionVisibility();
    }

    /// <summary>Narrowing shows the list; as after "Zurück", the order is let go so that a click opens it again.</summary>
    partial void OnIsCompactChanged(bool value)
    {
        if (value && !IsDetailOpen && !IsAndroidApp)
            SelectedAuftrag = null;
    }

    /// <summary>Closes the signature overlay, the server settings or an open compact detail, in that order.</summary>
    public bool TryHandleBack()
    {
        if (IsSignatureVisible)
        {
            IsSignatureVisible = false;
            return true;
        }

        if (IsServerSettingsVisible)
        {
            IsServerSettingsVisible = false;
            return true;
        }

        if (IsCompact && IsDetailOpen)
        {
            IsDetailOpen = false;
            // The desktop list keeps its selection otherwise, and the same order could not be opened again.
            if (!IsAndroidApp)
                SelectedAuftrag = null;
            RefreshAppSectionVisibility();
            return true;
        }

        return false;
    }

    [RelayCommand]
    private void Zurueck() => TryHandleBack();

    [RelayCommand]
    private void OpenAndroidAuftragDetail(Auftrag auftrag)
    {
        SelectedAuftrag = auftrag;
        IsDetailOpen = true;
        RefreshAppSectionVisibility();
    }

    // ---- Toast --------------------------------------------------------------------------------

    [ObservableProperty]
    private string? _toastMessage;

    [ObservableProperty]
    private bool _isToastVisible;

    public void RegisterDesktopToastRouting()
    {
        if (!IsAndroidApp)
            ServiceLocator.ShowToast = ShowInAppToast;
    }

    private void Toast(string message)
    {
        if (ServiceLocator.ShowToast is { } show)
            show(message);
        else
            ShowInAppToast(message);
    }

    private void ShowInAppToast(string message)
    {
        ToastMessage = message;
        IsToastVisible = true;
        var version = ++_toastVersion;
        DispatcherTimer.RunOnce(() =>
        {
            if (version == _toastVersion)
                IsToastVisible = false;
        }, TimeSpan.FromSeconds(4));
    }

    /// <summary>Runs one user action: its refusals and sync failures go to the toast, and the lists reload.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is FieldSyncException or ArgumentException or InvalidOperationException
                                       or HttpRequestException or TaskCanceledException or JsonException)
        {
            Toast(FieldSyncUserMessages.ToUserMessage(ex));
        }
        finally
        {
            ReloadLists();
        }
    }

    // ---- Login and sync -----------------------------------------------------------------------

    private async Task OnLoggedInAsync(string name)
    {
        Mitarbeiter = name;
        IsAppVisible = true;
        RefreshAppSectionVisibility();
        ReloadLists();
        if (_data.IsApiConfigured)
            await Sync();
    }

    public FieldSyncStatus SyncStatus => _data.SyncStatus;
    public string SyncStatusToolTip => _data.SyncStatusToolTip;

    private void RaiseSyncState()
    {
        OnPropertyChanged(nameof(SyncStatus));
        OnPropertyChanged(nameof(SyncStatusToolTip));
    }

    /// <summary>Also loads the devices, so that devices missed by an offline login are loaded.</summary>
    [RelayCommand]
    private async Task Sync()
    {
        await RunAsync(() => _data.SyncAsync(Mitarbeiter));
        await RunAsync(LoadGeraeteCoreAsync);
    }

    // ---- Server settings and devices ----------------------------------------------------------

    [ObservableProperty]
    private bool _isServerSettingsVisible;

    [ObservableProperty]
    private string _apiUrl = "";

    [ObservableProperty]
    private string _apiUsername = "";

    [ObservableProperty]
    private string _apiPassword = "";

    [ObservableProperty]
    private string _geraetId = "";

    [ObservableProperty]
    private string _geraetName = "";

    [ObservableProperty]
    private IReadOnlyList<FeldGeraet> _geraete = Array.Empty<FeldGeraet>();

    [RelayCommand]
    private void OpenServerSettings()
    {
        var settings = AppSettingsStore.Load();
        ApiUrl = settings.ApiUrl;
        ApiUsername = settings.ApiUsername;
        ApiPassword = settings.ApiPassword;
        GeraetId = settings.GeraetId ?? Environment.MachineName.ToLowerInvariant();
        GeraetName = settings.GeraetName ?? Environment.MachineName;
        IsServerSettingsVisible = true;
    }

    [RelayCommand]
    private void CloseServerSettings() => IsServerSettingsVisible = false;

    [RelayCommand]
    private Task SaveServerSettings() => RunAsync(async () =>
    {
        var urlChanged = AppSettingsStore.Load().ApiUrl.Trim() != ApiUrl.Trim();
        AppSettingsStore.Update(s =>
        {
            s.ApiUrl = ApiUrl.Trim();
            s.ApiUsername = ApiUsername.Trim();
            s.ApiPassword = ApiPassword;
        });
        _data.ConfigureApi();
        if (urlChanged)
            _data.ResetLocalFieldCacheForNewServer();
        Toast("Server-Einstellungen gespeichert.");
        await LoadGeraeteCoreAsync();
    });

    [RelayCommand]
    private Task LoadGeraete() => RunAsync(LoadGeraeteCoreAsync);

    private async Task LoadGeraeteCoreAsync()
    {
        var geraete = await _data.ListGeraeteAsync();
        var pickerIds = PickerIds();
        Geraete = geraete;
        ReselectPickers(pickerIds);
    }

    [RelayCommand]
    private Task RegisterGeraet() => RunAsync(async () =>
    {
        await _data.RegisterGeraetAsync(GeraetId.Trim(), GeraetName.Trim());
        Toast($"Gerät {GeraetName.Trim()} registriert.");
        await LoadGeraeteCoreAsync();
    });

    // ---- Lists --------------------------------------------------------------------------------

    [ObservableProperty]
    private IReadOnlyList<Auftrag> _auftraege = Array.Empty<Auftrag>();

    [ObservableProperty]
    private IReadOnlyList<Kunde> _kunden = Array.Empty<Kunde>();

    [ObservableProperty]
    private IReadOnlyList<Zeiteintrag> _zeiteintraegeHeute = Array.Empty<Zeiteintrag>();

    [ObservableProperty]
    private Zeiteintrag? _laufendeZeit;

    public IReadOnlyList<AuftragsStation> Stationen => _data.Stationen;

    public IReadOnlyList<AuftragsBestaetigung> Bestaetigungen =>
        SelectedAuftrag == null
            ? Array.Empty<AuftragsBestaetigung>()
            : _data.Bestaetigungen.Where(b => b.AuftragId == SelectedAuftrag.Id).ToList();

    /// <summary>
    /// New list instances make the lists show changed values. A list that gets new items clears
    /// its selection, so the selected order and the pickers are picked again by id, and the
    /// order's form and handover draft are kept.
    /// </summary>
    private void ReloadLists()
    {
        var selectedId = SelectedAuftrag?.Id;
        var pickerIds = PickerIds();
        _reloading = true;
        try
        {
            Kunden = _data.AlleKunden.ToList();
            Auftraege = _data.AlleAuftraege.ToList();
            SelectedAuftrag = Auftraege.FirstOrDefault(a => a.Id == selectedId);
            ReselectPickers(pickerIds);
        }
        finally
        {
            _reloading = false;
        }

        ZeiteintraegeHeute = Mitarbeiter.Length == 0 ? Array.Empty<Zeiteintrag>() : _data.ZeiteintraegeHeute(Mitarbeiter);
        LaufendeZeit = Mitarbeiter.Length == 0 ? null : _data.LaufendeZeit(Mitarbeiter);
        RaiseDetail();
        RaiseSyncState();
    }

    /// <summary>Taken before a list is replaced: a bound picker writes null back once its item is gone.</summary>
    private (string? Kunde, string? Geraet, string? ZeitAuftrag) PickerIds() =>
        (AuftragKunde?.Id, AuftragGeraet?.Id, ZeitAuftrag?.Id);

    private void ReselectPickers((string? Kunde, string? Geraet, string? ZeitAuftrag) ids)
    {
        AuftragKunde = Kunden.FirstOrDefault(k => k.Id == ids.Kunde);
        AuftragGeraet = Geraete.FirstOrDefault(g => g.Id == ids.Geraet);
        ZeitAuftrag = Auftraege.FirstOrDefault(a => a.Id == ids.ZeitAuftrag);
    }

    // ---- Orders -------------------------------------------------------------------------------

    [ObservableProperty]
    private Auftrag? _selectedAuftrag;

    [ObservableProperty]
    private string _auftragNummer = "";

    [ObservableProperty]
    private Kunde? _auftragKunde;

    [ObservableProperty]
    private string _auftragBeschreibung = "";

    [ObservableProperty]
    private FeldGeraet? _auftragGeraet;

    public bool HasSelectedAuftrag => SelectedAuftrag != null;

    partial void OnSelectedAuftragChanged(Auftrag? value)
    {
        if (_reloading)
            return;

        AuftragNummer = value?.Nummer ?? _data.NaechsteAuftragsnummerVorschlag();
        AuftragKunde = Kunden.FirstOrDefault(k => k.Id == value?.KundeId);
        AuftragBeschreibung = value?.Beschreibung ?? "";
        AuftragGeraet = Geraete.FirstOrDefault(g => g.Id == value?.GeraetId);
        Taetigkeit = "";
        _unterschrift = null;
        if (value != null && IsCompact)
            IsDetailOpen = true;
        RefreshAppSectionVisibility();
        RaiseDetail();
    }

    [RelayCommand]
    private void NeuerAuftrag()
    {
        SelectedAuftrag = null;
        AuftragNummer = _data.NaechsteAuftragsnummerVorschlag();
        IsDetailOpen = true;
        RefreshAppSectionVisibility();
    }

    [RelayCommand]
    private Task SpeichereAuftrag() => RunAsync(async () =>
    {
        var gespeichert = await _data.SpeichereAuftragAsync(
            SelectedAuftrag?.Id, AuftragNummer, AuftragKunde?.Id ?? "", AuftragBeschreibung, AuftragGeraet?.Id);
        ReloadLists();
        SelectedAuftrag = Auftraege.FirstOrDefault(a => a.Id == gespeichert.Id);
        Toast($"Auftrag {gespeichert.Nummer} gespeichert.");
    });

    // ---- Customers ----------------------------------------------------------------------------

    [ObservableProperty]
    private string _kundeName = "";

    [ObservableProperty]
    private string _kundeStrasse = "";

    [ObservableProperty]
    private string _kundePlz = "";

    [ObservableProperty]
    private string _kundeOrt = "";

    [ObservableProperty]
    private string _kundeTelefon = "";

    [RelayCommand]
    private Task AnlegenKunde() => RunAsync(async () =>
    {
        try
        {
            var kunde = await _data.AnlegenKundeAsync(KundeName, KundeStrasse, KundePlz, KundeOrt, KundeTelefon);
            Toast($"Kunde {kunde.Name} angelegt.");
        }
        finally
        {
            // With a name the customer is stored, on the server or locally in the outbox.
            if (!string.IsNullOrWhiteSpace(KundeName))
                ClearKundeForm();
        }
    });

    private void ClearKundeForm()
    {
        KundeName = KundeStrasse = KundePlz = KundeOrt = KundeTelefon = "";
    }

    // ---- Stations -----------------------------------------------------------------------------

    [ObservableProperty]
    private AuftragsStation? _selectedStation;

    [ObservableProperty]
    private string _bestaetigungKommentar = "";

    public string ZugeordneteStationen =>
        SelectedAuftrag is { StationIds.Length: > 0 } auftrag
            ? "Zugeordnet: " + string.Join(", ", auftrag.StationIds.Select(id => _data.GetStation(id)?.Name ?? id))
            : "Keine Station zugeordnet.";

    /// <summary>Station assignments live only in memory, like the confirmations that check them.</summary>
    [RelayCommand]
    private void StationZuordnen()
    {
        if (SelectedAuftrag == null || SelectedStation == null)
        {
            Toast("Bitte Auftrag und Station wählen.");
            return;
        }

        SelectedAuftrag.StationIds = SelectedAuftrag.StationIds.Append(SelectedStation.Id).Distinct().ToArray();
        RaiseDetail();
    }

    [RelayCommand]
    private Task Bestaetigen() => RunAsync(() =>
    {
        if (SelectedAuftrag == null || SelectedStation == null)
            throw new InvalidOperationException("Bitte Auftrag und Station wählen.");

        _data.Bestaetigen(SelectedAuftrag.Id, SelectedStation.Id, Mitarbeiter, BestaetigungKommentar);
        BestaetigungKommentar = "";
        return Task.CompletedTask;
    });

    // ---- Time tracking ------------------------------------------------------------------------

    public IReadOnlyList<ZeitArtOption> ZeitArtOptions { get; } = new[]
    {
        new ZeitArtOption(ZeitArt.Arbeit, "Arbeit"),
        new ZeitArtOption(ZeitArt.Fahrt, "Fahrt"),
        new ZeitArtOption(ZeitArt.Ruest, "Rüsten")
    };

    [ObservableProperty]
    private ZeitArtOption? _selectedZeitArt;

    [ObservableProperty]
    private string _zeitNotiz = "";

    [ObservableProperty]
    private Auftrag? _zeitAuftrag;

    [RelayCommand]
    private Task StartZeit() => RunAsync(async () =>
    {
        var art = SelectedZeitArt?.Art ?? ZeitArt.Arbeit;
        var notiz = string.IsNullOrWhiteSpace(ZeitNotiz) ? null : ZeitNotiz.Trim();
        await _data.StartZeitAsync(Mitarbeiter, art, ZeitAuftrag?.Id, ZeitAuftrag?.Nummer, notiz);
        ZeitNotiz = "";
    });

    [RelayCommand]
    private Task StopZeit() => RunAsync(() => _data.StopZeitAsync(Mitarbeiter));

    // ---- Handover -----------------------------------------------------------------------------

    [ObservableProperty]
    private string _taetigkeit = "";

    [ObservableProperty]
    private bool _isSignatureVisible;

    public bool IsAbgabeOffen => SelectedAuftrag is { Status: not AuftragStatus.Abgeschlossen };

    public bool IsAbgeschlossen => SelectedAuftrag is { Status: AuftragStatus.Abgeschlossen };

    public string AbgabeInfo =>
        SelectedAuftrag != null && _data.GetAbgabeForAuftrag(SelectedAuftrag.Id) is { } abgabe
            ? $"Abgegeben am {abgabe.Zeitpunkt:dd.MM.yyyy HH:mm} von {abgabe.Mitarbeiter}"
            : "Abgeschlossen";

    public string FirmaAnzeige =>
        SelectedAuftrag != null && _data.GetKundeForAuftrag(SelectedAuftrag) is { } kunde
            ? $"{kunde.Name}, {kunde.Strasse}, {kunde.Plz} {kunde.Ort}"
            : SelectedAuftrag?.Kunde ?? "";

    public string KopfZeile =>
        SelectedAuftrag == null ? "" : $"Auftrag {SelectedAuftrag.Nummer} – {SelectedAuftrag.Beschreibung}";

    public string ZeitDetailInfo
    {
        get
        {
            if (SelectedAuftrag == null)
                return "";
            var summen = _data.SummenForAuftrag(SelectedAuftrag.Id, Mitarbeiter);
            return $"Arbeitszeit {FormatDauer(summen.Arbeitszeit)} · Fahrzeit {FormatDauer(summen.Fahrzeit)} · Rüstzeit {FormatDauer(summen.Ruestzeit)}";
        }
    }

    /// <summary>First start to last end of the order's finished entries of this technician.</summary>
    public string ZeitGesamtfenster
    {
        get
        {
            var eintraege = SelectedAuftrag == null
                ? new List<Zeiteintrag>()
                : _data.Zeiteintraege
                    .Where(z => z.AuftragId == SelectedAuftrag.Id && z.Ende != null && z.Mitarbeiter == Mitarbeiter)
                    .ToList();
            return eintraege.Count == 0
                ? "Zeitfenster: keine abgeschlossenen Zeiten"
                : $"Zeitfenster: {eintraege.Min(z => z.Start):dd.MM.yyyy HH:mm} – {eintraege.Max(z => z.Ende!.Value):dd.MM.yyyy HH:mm}";
        }
    }

    public bool HasUnterschrift => _unterschrift != null;

    public string SignaturStatus => HasUnterschrift ? "Unterschrift erfasst." : "Noch keine Unterschrift erfasst.";

    public void RegisterSignatureOverlay(Func<byte[]?> capture, Action clear)
    {
        _captureSignature = capture;
        _clearSignature = clear;
    }

    [RelayCommand]
    private void UnterschriftErfassen()
    {
        _clearSignature?.Invoke();
        IsSignatureVisible = true;
    }

    [RelayCommand]
    private void SignaturUebernehmen()
    {
        var png = _captureSignature?.Invoke();
        if (png == null || png.Length == 0)
        {
            Toast("Bitte im Feld unterschreiben.");
            return;
        }

        _unterschrift = png;
        IsSignatureVisible = false;
        RaiseSignature();
    }

    [RelayCommand]
    private void SignaturAbbrechen() => IsSignatureVisible = false;

    [RelayCommand]
    private void UnterschriftEntfernen()
    {
        _unterschrift = null;
        RaiseSignature();
    }

    [RelayCommand]
    private Task Abgeben() => RunAsync(async () =>
    {
        if (SelectedAuftrag is not { } auftrag)
            return;
        if (string.IsNullOrWhiteSpace(Taetigkeit))
            throw new ArgumentException("Bitte die ausgeführte Tätigkeit eintragen.");
        if (_unterschrift is not { } png)
            throw new ArgumentException("Bitte die Unterschrift des Kunden erfassen.");

        try
        {
            var summen = _data.SummenForAuftrag(auftrag.Id, Mitarbeiter);
            await _data.SpeichereAuftragsabgabeAsync(auftrag, Mitarbeiter, Taetigkeit.Trim(), summen, png);
            Toast($"Auftrag {auftrag.Nummer} abgegeben.");
        }
        finally
        {
            // The handover is stored, online or in the outbox, so the draft is done.
            Taetigkeit = "";
            _unterschrift = null;
            RaiseSignature();
        }
    });

    private void RaiseSignature()
    {
        OnPropertyChanged(nameof(HasUnterschrift));
        OnPropertyChanged(nameof(SignaturStatus));
    }

    private void RaiseDetail()
    {
        foreach (var name in new[]
                 {
                     nameof(HasSelectedAuftrag), nameof(IsAbgabeOffen), nameof(IsAbgeschlossen), nameof(AbgabeInfo),
                     nameof(FirmaAnzeige), nameof(KopfZeile), nameof(ZeitDetailInfo), nameof(ZeitGesamtfenster),
                     nameof(ZugeordneteStationen), nameof(Bestaetigungen)
                 })
        {
            OnPropertyChanged(name);
        }

        RaiseSignature();
    }

    private static string FormatDauer(TimeSpan dauer) => $"{(int)dauer.TotalHours}:{dauer.Minutes:00}";

    // ---- Themes -------------------------------------------------------------------------------

    [ObservableProperty]
    private IReadOnlyList<AppThemeDefinition> _themes = Array.Empty<AppThemeDefinition>();

    [ObservableProperty]
    private AppThemeDefinition? _selectedTheme;

    private void RefreshThemes()
    {
        _reloading = true;
        try
        {
            Themes = ThemeManager.Instance.Themes.ToList();
            SelectedTheme = Themes.FirstOrDefault(t => t.Id == ThemeManager.Instance.Current?.Id);
        }
        finally
        {
            _reloading = false;
        }
    }

    partial void OnSelectedThemeChanged(AppThemeDefinition? value)
    {
        if (!_reloading && value != null && value.Id != ThemeManager.Instance.Current?.Id)
            ThemeManager.Instance.ApplyTheme(value.Id);
    }

    [RelayCommand]
    private Task ThemesAktualisieren() => ThemeManager.Instance.SyncAndReloadAsync();
}
