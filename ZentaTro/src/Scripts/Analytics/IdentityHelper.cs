using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace ZentaTro.Scripts.Analytics;


/// <summary>
/// Reads installer identity values from the current user's registry. Both return null when the key
/// or value is absent, and outside Windows, where there is no registry.
/// </summary>
internal static class IdentityHelper
{
    public static string? ReadInstallerTag()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
        const string keyPath = @"SOFTWARE\TelvaDor";
        const string valueName = "Tag";
            
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValue(valueName)?.ToString();
    }
        
    public static string? ReadInstallerKey()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
        const string keyPath = @"SOFTWARE\TelvaDor";
        const string valueName = "Key";
            
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValue(valueName)?.ToString();
    }
}
