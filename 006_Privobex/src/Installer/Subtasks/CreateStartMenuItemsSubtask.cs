#nullable enable
using System;
using System.Collections.Generic;
using System.IO;

namespace Privobex.Installer.Subtasks;

/// <summary>
/// Writes internet shortcuts (.url files) under the common start menu's Programs folder.
/// </summary>
public sealed class CreateStartMenuItemsSubtask : InstallationSubtask
{
    public string RootPath { get; set; } = null!;
    public StartMenuItemCollection Items { get; } = new();

    protected internal override void Execute(InstallationTask task)
    {
        // Common Programs makes the shortcuts appear for all users; RootPath may name nested
        // folders.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), this.RootPath);
        Directory.CreateDirectory(folder);
        foreach (var (name, url, icon) in this.Items)
        {
            var lines = new List<string> { "[InternetShortcut]", "URL=" + url };
            if (icon != null)
                lines.AddRange(new[] { "IconFile=" + icon, "IconIndex=0" });
            // An existing shortcut with the same name is replaced.
            File.WriteAllLines(Path.Combine(folder, name + ".url"), lines);
        }
    }

    public sealed class StartMenuItemCollection : List<(string Name, string Url, string? Icon)>
    {
        public void Add(string name, string url, string? icon = null) => this.Add((name, url, icon));
    }
}
