/*
 * Holds the identifier strings that messages use to name an application.
 */
namespace UnicViewIPCInterface;

public sealed class DefaultApplicationApiIdentifiers
{
    public const string UnicViewInstaller = "unicviewinstaller";
}
