using System;
using System.IO;
using System.Threading;

namespace SelviTor.Local.Agent;

/// <summary>Protokoll des Agenten: jede Zeile mit Zeitstempel in die Logdatei und auf die Konsole.</summary>
public sealed class AgentLog
{
    private readonly string _path;
    private readonly Lock _lock = new();

    public AgentLog(string path)
    {
        _path = path;
    }

    public void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        lock (_lock)
        {
            Console.WriteLine(line);
            // Ein nicht beschreibbares Log darf den Dienst nicht aufhalten.
            try { File.AppendAllText(_path, line + Environment.NewLine); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
