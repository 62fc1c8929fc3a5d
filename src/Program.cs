/*
 * Starts a single copy of the app. A later launch signals the running copy and quits; the first
 * launch shows setup and changes the wallpaper. The loop then runs one turn of the host and one
 * Tick of the engine until the host says to stop.
 */
using CyteTec.WallChanger;

namespace CyteTec.WallChanger
{
    static class Program
    {
        [STAThread]
        static async Task Main(string[] args)
        {
            var login = args.Contains("--login", StringComparer.OrdinalIgnoreCase);
            var firstRun = !Store.HasSettings;

            // With no saved settings this is the first run, so it skips signalling and goes
            // straight to taking the instance.
            if (!firstRun && Instance.SignalExisting())
            {
                return; // already running: it shows itself when asked
            }
            if (!Instance.TryAcquire())
            {
                return;
            }

            ApplicationConfiguration.Initialize();

            var engine = new Engine();
            using var host = new Host(engine, () => Settings.ShowMainForm(engine));

            if (firstRun)
            {
                Settings.ShowFirstRun(engine);
                await engine.FirstRun();
            }
            else
            {
                await engine.Started(login);
            }

            while (host.RunOnce())
            {
                try
                {
                    await engine.Tick();
                }
                catch
                {
                }
            }
        }
    }
}
