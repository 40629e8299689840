/*
 * Checks sign-in input against fixed demo constants and keeps registration state in app settings.
 * The two validators compare in memory only, while the other members read through
 * AppSettingsStore.Load on every call or write through AppSettingsStore.Update.
 */
using System;
using IxveVio.Base;

namespace IxveVio.Services
{
    public static class AuthService
    {
        public const string DemoUsername = "demo";
        public const string DemoPassword = "demo";
        public const string DemoPin = "0000";

        public static bool ValidateCredentials(string username, string password)
        {
            // Username is trimmed and compared ignoring case, so " DEMO " passes, while the
            // password must match exactly, so "Demo" fails; a null username throws at Trim.
            return string.Equals(username.Trim(),
                                  DemoUsername,
                                  StringComparison.OrdinalIgnoreCase)
                   && password == DemoPassword;
        }

        public static bool ValidatePin(string pin)
        {
            return pin == DemoPin;
        }

        public static bool IsAccountRegistered()
        {
            return AppSettingsStore.Load().IsAccountRegistered;
        }

        public static void RegisterAccount(string username, bool enableBiometric)
        {
            // Sets all three fields in one Update callback, storing the trimmed username the same
            // way ValidateCredentials compares it.
            AppSettingsStore.Update(s =>
            {
                s.IsAccountRegistered = true;
                s.RegisteredUsername = username.Trim();
                s.BiometricEnabled = enableBiometric;
            });
        }

        public static bool IsBiometricEnabled()
        {
            return AppSettingsStore.Load().BiometricEnabled;
        }

        public static string? RegisteredUsername =>
            AppSettingsStore.Load().RegisteredUsername;

        public static void SetBiometricEnabled(bool enabled)
        {
            AppSettingsStore.Update(s => s.BiometricEnabled = enabled);
        }

        public static void ClearRegistration()
        {
            // Resets the same three fields RegisterAccount sets, so biometric sign-in is switched
            // off too.
            AppSettingsStore.Update(s =>
            {
                s.IsAccountRegistered = false;
                s.RegisteredUsername = null;
                s.BiometricEnabled = false;
            });
        }
    }
}
