/*
 * Stores and reads per-user path strings in one registry key under HKEY_CURRENT_USER, one string
 * value per application identifier.
 */
using Microsoft.Win32;

namespace UnicViewIPCInterface;

public sealed class RegistryPathManager
{
    
    public string RegistryKey => @"SOFTWARE\Dorrador Technologies Limited\UnicViewInstaller";

    public void SetPath(string applicationApiIdentifier, string path)
    {
        // Failures while creating or writing the key are only written to the console, so callers
        // never see an exception.
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryKey);

            if (key != null)
            {
                key.SetValue(applicationApiIdentifier, path, RegistryValueKind.String);
                Console.WriteLine("Registry key created and value set successfully.");
            }
            else
            {
                Console.WriteLine("Failed to create/open registry key.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred: " + ex.Message);
        }
    }

    public string GetPath(string applicationApiIdentifier)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKey);
        // Reads the value SetPath stored under the same identifier name.
        return key.GetValue(applicationApiIdentifier)!.ToString()!;
    }
}
