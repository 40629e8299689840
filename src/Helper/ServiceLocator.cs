namespace IxveVio.Helper;

/// <summary>Hooks that a platform head fills in; the desktop build leaves the biometric prompt empty.</summary>
public static class ServiceLocator
{
    /// <summary>Set by the Android head.</summary>
    public static bool IsAndroid { get; set; } = OperatingSystem.IsAndroid();

    /// <summary>Shows the platform's biometric prompt with the given reason; true when the user was recognised.</summary>
    public static Func<string, Task<bool>>? BiometricPrompt { get; set; }

    /// <summary>The platform's toast.</summary>
    public static Action<string>? ShowToast { get; set; }
}
