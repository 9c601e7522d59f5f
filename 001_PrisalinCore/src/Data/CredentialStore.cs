using System.Text;

namespace Prisalin.Core.Data;

/// <summary>
/// Stores and retrieves the user's login credentials.
///
/// Non-sensitive values go to the platform settings store
/// (<see cref="PrisalinServices.Settings"/>) and the password goes to the keychain
/// store (<see cref="PrisalinServices.Secure"/>).
///
/// All members are static because credentials are app-wide singleton state.
/// </summary>
public static class CredentialStore
{
    public static string SavedUserName
    {
        // The null-forgiving operator only silences the compiler; when nothing is stored, callers
        // may still receive null.
        get => PrisalinServices.Settings.GetString(K.UserName)!;
        set
        {
            // Assigning null deletes the key rather than storing an empty value, so a later read
            // behaves as if no name was ever saved.
            if (value is null) PrisalinServices.Settings.Remove(K.UserName);
            else PrisalinServices.Settings.SetString(K.UserName, value);
        }
    }

    public static string SavedPassword => PrisalinServices.Secure.Get(K.Password)!;

    public static bool RememberPassword
    {
        get => PrisalinServices.Settings.GetBool(K.RememberPassword);
        set => PrisalinServices.Settings.SetBool(K.RememberPassword, value);
    }

    public static bool BiometricEnabled
    {
        get => PrisalinServices.Settings.GetBool(K.BiometricEnabled);
        set => PrisalinServices.Settings.SetBool(K.BiometricEnabled, value);
    }

    /// <summary>
    /// Both values must be present and non-empty; a saved name with a removed password counts as no
    /// saved credentials.
    /// </summary>
    public static bool HasSavedCredentials =>
        !string.IsNullOrEmpty(SavedUserName) && !string.IsNullOrEmpty(SavedPassword);

    // Remember=true  → store the password
    // Remember=false → remove any stored password
    public static void Save(string userName, string password, bool remember)
    {
        SavedUserName = userName;
        // The flag is written before the keychain call, so if that call throws, the flag and the
        // stored password can disagree.
        RememberPassword = remember;

        if (remember)
        {
            PrisalinServices.Secure.Set(K.Password, password);
        }
        else
        {
            // Turning remember off also wipes any password kept by an earlier Save.
            PrisalinServices.Secure.Remove(K.Password);
        }
    }

    /// <summary>
    /// Clears the saved password and disables biometric auto-login
    /// (used on logout / account switch).
    /// </summary>
    public static void ClearPassword()
    {
        // Biometric login is switched off together with the password, since HasSavedCredentials
        // would otherwise stay false while biometrics remained enabled.
        PrisalinServices.Secure.Remove(K.Password);
        BiometricEnabled = false;
    }

    // Key constants
    private static class K
    {
        /// <summary>
        /// These keys are persisted on the device; renaming one orphans values that are already
        /// stored.
        /// </summary>
        public const string UserName = "cred.user_name";
        public const string Password = "cred.password";
        public const string RememberPassword = "cred.remember_password";
        public const string BiometricEnabled = "cred.biometric_enabled";
    }
}
