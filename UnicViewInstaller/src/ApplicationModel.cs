/*
 * Holds the identifiers, display name and logo address for one managed application; each property
 * starts with a non-null default.
 */
using System;

namespace UnicViewInstaller
{
    public sealed class ApplicationModel
    {
        public string ApplicationAppId { get; set; } = string.Empty;
        public string ApplicationName { get; set; } = string.Empty;
        public string ApplicationApiIdentifier { get; set; } = string.Empty;
        public Uri ApplicationLogo { get; set; } = new Uri("about:blank");
    }
}
