/*
 * Runs one tray instance per session. The named mutex decides which launch runs, and any later
 * launch sets a named event and exits. The --login flag is passed on to TrayApp.
 */
namespace CyteTec.WallChanger;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        const string name = @"Local\TheWallChanger";
        // The using keeps the mutex held until Run returns, so the name stays taken while the tray
        // runs.
        using var mutex = new Mutex(true, name, out var first);
        if (!first)
        {
            // A second launch signals the running copy instead of stacking icons.
            if (EventWaitHandle.TryOpenExisting(name + ".Show", out var show)) show.Set();
            return;
        }
        using var showRequested = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new TrayApp(args.Contains("--login"), showRequested));
    }
}

// What the SDK generates for .NET 6 and later, which it leaves out for net48.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
