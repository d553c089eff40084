// Stand-in for the FluentWPF package (not served by the registry here): only the members that
// MicaHelper calls.
using System;

namespace SourceChord.FluentWPF.Utility;

public static class SystemInfo
{
    /// <summary>The OS version, read on first use.</summary>
    public static readonly Lazy<System.Version> Version = new(() => Environment.OSVersion.Version);
}

public static class VersionInfos
{
    public static readonly System.Version Windows11_OrGreater = new(10, 0, 22000);
}
