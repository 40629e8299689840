/*
 * Code-behind for the main user control that assigns item templates to its lists and pickers, then
 * forwards to a MainViewModel taken from DataContext the layout size, the system back request, the
 * signature pad's capture and clear actions, and taps on Android order-list items. Each forwarding
 * path does nothing unless DataContext is a MainViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxveVio.Models;
using IxveVio.ViewModels;

namespace IxveVio.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        AuftragList.ItemTemplate = DetailCardTemplate;
        AndroidAuftragList.ItemTemplate = DetailCardTemplate;
        ZeitListe.ItemTemplate = EntryCardTemplate;
        KundePicker.ItemTemplate = NameTemplate;
        GeraetPicker.ItemTemplate = NameTemplate;
        StationPicker.ItemTemplate = NameTemplate;
        KundenListe.ItemTemplate = NameTemplate;
        GeraeteListe.ItemTemplate = NameTemplate;
        ThemePicker.ItemTemplate = TitleTemplate;
        ZeitArtPicker.ItemTemplate = LabelTemplate;
        RootGrid.SizeChanged += (_, _) => UpdateResponsiveLayout();
        // Re-registers whenever the context is replaced, since OnLoaded may run before a
        // MainViewModel is present.
        DataContextChanged += (_, _) => WireSignatureOverlay();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        UpdateResponsiveLayout();
        WireSignatureOverlay();

        // Recomputes section visibility once sizes are known, because UpdateViewport has just run.
        if (DataContext is MainViewModel vm && vm.IsAppVisible)
            vm.RefreshAppSectionVisibility();

        // Android-Zurueck (Systemtaste / Geste) an die Hauptseite weiterreichen.
        if (TopLevel.GetTopLevel(this) is { } top)
            top.BackRequested += OnBackRequested;
    }

    /// <summary>
    /// Verbindet das Signaturpad mit dem ViewModel
    /// (Aufruf aus OnLoaded UND DataContextChanged).
    /// </summary>
    private void WireSignatureOverlay()
    {
        if (DataContext is not MainViewModel vm) return;
        vm.RegisterSignatureOverlay(
            () => SignatureOverlay.CapturePng(),
            () => SignatureOverlay.ClearPad());
        vm.RegisterDesktopToastRouting();
    }

    /// <summary>
    /// Spiegelt die aktuelle Root-Groesse ins ViewModel.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        if (DataContext is MainViewModel vm)
            vm.UpdateViewport(RootGrid.Bounds.Width, RootGrid.Bounds.Height);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Detached here because OnLoaded subscribes on each load; skipping this would stack
        // duplicate handlers.
        if (TopLevel.GetTopLevel(this) is { } top)
            top.BackRequested -= OnBackRequested;
        base.OnUnloaded(e);
    }

    private void OnBackRequested(object? sender, RoutedEventArgs e)
    {
        // Marked handled only when the view model consumed it; otherwise the back request stays
        // unhandled for the platform.
        if (DataContext is MainViewModel vm && vm.TryHandleBack())
            e.Handled = true;
    }

    private void OnAndroidAuftragListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.IsAndroidApp) return;
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not Auftrag a) return;

        vm.OpenAndroidAuftragDetailCommand.Execute(a);
        // Clearing the selection lets the same order be tapped again; the resulting event has no
        // added items and returns at the check above.
        if (sender is ListBox lb)
            lb.SelectedItem = null;
    }
}
