using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace ZentaTro.Scripts.Analytics;


/// <summary>
/// Reads installer identity values from the current user's registry. Both return null when the key
/// or value is absent and throw NotSupportedException outside Windows.
/// </summary>
internal static class IdentityHelper
{
    public static string? ReadInstallerTag()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) throw new NotSupportedException("Registry is Windows only.");
        const string keyPath = @"SOFTWARE\TelvaDor";
        const string valueName = "Tag";
            
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValue(valueName)?.ToString();
    }
        
    public static string? ReadInstallerKey()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) throw new NotSupportedException("Registry is Windows only.");
        const string keyPath = @"SOFTWARE\TelvaDor";
        const string valueName = "Key";
            
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValue(valueName)?.ToString();
    }
}
