/*
 * Opens a file with its associated program through the shell, or starts explorer.exe with /select
 * so the containing folder opens with the file marked. Launch errors give false instead of
 * throwing.
 */
using System.Diagnostics;
using SelviTor.Core.Local;

namespace SelviTor.Local;

/// <summary>Öffnet die Datei im zugehörigen Programm, oder den Ordner mit ihr markiert.</summary>
public sealed class DesktopFileOpener : IFileOpener
{
    public Task<bool> OpenAsync(string path, bool reveal)
    {
        try
        {
            // The Process handle is disposed at once, so true only means that the start call did
            // not throw.
            using var p = reveal
                ? Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path } })
                : Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return Task.FromResult(false);
        }
    }
}
