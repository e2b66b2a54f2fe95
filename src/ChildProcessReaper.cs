using System.Diagnostics;

namespace RensaVel.Server;

/// <summary>Keeps the ffmpeg children it is given and kills those still running when the server stops.</summary>
public sealed class ChildProcessReaper : IDisposable
{
    private readonly List<Process> children = new();

    public void Assign(Process process)
    {
        lock (children)
        {
            children.RemoveAll(HasExited);
            children.Add(process);
        }
    }

    public void Dispose()
    {
        lock (children)
        {
            foreach (var p in children.Where(p => !HasExited(p)))
            {
                try { p.Kill(entireProcessTree: true); } catch { /* already gone */ }
            }
            children.Clear();
        }
    }

    private static bool HasExited(Process p)
    {
        try { return p.HasExited; }
        catch { return true; }
    }
}
