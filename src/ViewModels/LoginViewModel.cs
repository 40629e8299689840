using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxveVio.Helper;
using IxveVio.Services;

namespace IxveVio.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _username = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _enableBiometrics;

    /// <summary>Raised with the trimmed user name once the login has succeeded.</summary>
    public event Action<string>? LoggedIn;

    public event Action? ServerSettingsRequested;

    public bool IsBiometricAvailable => ServiceLocator.BiometricPrompt != null;

    public bool CanUseBiometricLogin =>
        IsBiometricAvailable && AuthService.IsAccountRegistered() && AuthService.IsBiometricEnabled();

    [RelayCommand]
    private void Login()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Bitte Benutzername und Passwort eingeben.";
            return;
        }

        if (!AuthService.ValidateCredentials(Username, Password))
        {
            ErrorMessage = "Benutzername oder Passwort ist falsch.";
            return;
        }

        if (!AuthService.IsAccountRegistered())
        {
            AuthService.RegisterAccount(Username, EnableBiometrics);
        }
        else if (EnableBiometrics)
        {
            AuthService.SetBiometricEnabled(true);
        }

        CompleteLogin(Username.Trim());
    }

    [RelayCommand]
    private async Task BiometricLogin()
    {
        var prompt = ServiceLocator.BiometricPrompt;
        var username = AuthService.RegisteredUsername;
        if (prompt == null || string.IsNullOrWhiteSpace(username))
        {
            ErrorMessage = "Biometrische Anmeldung ist nicht verfügbar.";
            return;
        }

        if (!await prompt("Mit Biometrie anmelden"))
        {
            ErrorMessage = "Biometrische Anmeldung fehlgeschlagen.";
            return;
        }

        CompleteLogin(username);
    }

    [RelayCommand]
    private void ResetAccount()
    {
        AuthService.ClearRegistration();
        Username = "";
        Password = "";
        EnableBiometrics = false;
        ErrorMessage = null;
        OnPropertyChanged(nameof(CanUseBiometricLogin));
    }

    [RelayCommand]
    private void OpenServerSettings() => ServerSettingsRequested?.Invoke();

    private void CompleteLogin(string username)
    {
        ErrorMessage = null;
        Password = "";
        OnPropertyChanged(nameof(CanUseBiometricLogin));
        LoggedIn?.Invoke(username);
    }
}
