#nullable enable
using System.Collections.Generic;
using Microsoft.Win32;

namespace Privobex.Installer.Subtasks;

public sealed class WriteRegistryKeySubtask : InstallationSubtask
{
    public RegistryHive RegistryHive { get; set; }
    public string Subkey { get; set; } = null!;
    public Dictionary<string, object> Values { get; } = new();

    protected internal override void Execute(InstallationTask task)
    {
        // The 64-bit view is forced, so a 32-bit process writes the same keys as a 64-bit one.
        using var root = RegistryKey.OpenBaseKey(this.RegistryHive, RegistryView.Registry64);
        // Opens the subkey if it exists, otherwise creates it.
        using var key = root.CreateSubKey(this.Subkey, true);
        // Values not listed here are left as they are; each value's kind follows its .NET type.
        foreach (var (name, value) in this.Values)
            key.SetValue(name, value);
    }
}
