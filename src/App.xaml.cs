using System.Runtime.InteropServices;

namespace WorkLog;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a field so the first instance holds the named mutex while it runs.
    /// </summary>
    System.Threading.Mutex? _one;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string? cls, string title);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint h, int cmd);

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Lowercasing the store path before hashing gives one mutex name per data file, so paths
        // differing only in case share it.
        var key = System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(Store.FilePath.ToLowerInvariant())));
        _one = new System.Threading.Mutex(true, "WorkLog-" + key, out bool owned);
        // The mutex is already held, so another instance is using this file.
        if (!owned)
        {
            var h = FindWindow(null, "WorkLog");
            // A cmd of 9 is SW_RESTORE, which un-minimizes the window before it is brought
            // forward.
            if (h != 0) { ShowWindow(h, 9); SetForegroundWindow(h); }
            Shutdown();
            // Returning skips base.OnStartup, so this instance opens no window.
            return;
        }
        base.OnStartup(e);
    }
}
