/*
 * Registers or removes this program's start at user login. On Windows a value named by Name under
 * the current user's Run key holds the quoted process path. Elsewhere a desktop entry file under
 * the autostart folder of the application data directory holds that path on its Exec line.
 * IsInstalled checks whichever of the two applies, so Install and Uninstall change what it
 * reports.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SelviTor.Local.Agent;

/// <summary>
/// Start beim Anmelden des Benutzers: unter Windows der Run-Schlüssel des Benutzers, sonst ein
/// XDG-Autostart-Eintrag unter ~/.config/autostart. Gestartet wird das eigene Programm des Agenten.
/// </summary>
public static class Autostart
{
    private const string Name = "SelviTorLocal";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string Executable => Environment.ProcessPath ?? "";

    private static string DesktopFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "autostart", "selvitor-local.desktop");

    public static bool IsInstalled
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                // Only the presence of the value counts, not whether it still points at this
                // executable.
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(Name) is not null;
            }
            return File.Exists(DesktopFile);
        }
    }

    public static void Install()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The quotes keep a path that contains spaces as one command.
            key.SetValue(Name, "\"" + Executable + "\"");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile)!);
        File.WriteAllText(DesktopFile, $"""
            [Desktop Entry]
            Type=Application
            Name=selviTor Local
            Exec="{Executable}"
            X-GNOME-Autostart-enabled=true

            """);
    }

    public static void Uninstall()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // The null check and throwOnMissingValue false let Uninstall finish when the key or
            // the value does not exist.
            key?.DeleteValue(Name, throwOnMissingValue: false);
            return;
        }
        File.Delete(DesktopFile);
    }
}
