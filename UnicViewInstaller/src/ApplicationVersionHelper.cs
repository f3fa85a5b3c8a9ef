using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class ApplicationVersionHelper
{
    public static string GetVersionString()
    {
        IEnumerable<string> versions = GetVersionArray();
        return string.Join(".", versions);
    }

    public static IEnumerable<string> GetVersionArray()
    {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString().Split(".").Take(3);
    }
}
