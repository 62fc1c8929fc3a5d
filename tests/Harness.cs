/*
 * What the tests share: a copy of the stand-in Gallery in a temporary folder, served on 127.0.0.1
 * by Python's http.server with CYTETEC_GALLERY pointing at it; a clean start for each test, with
 * the stand-in desktop's monitors; and a thread of its own for the Windows Forms parts.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyteTec.WallChanger.Tests;

static class Harness
{
    static readonly string Stand = FindStand();
    static readonly string Site = Path.Combine(Path.GetTempPath(), "gallery-" + Guid.NewGuid().ToString("N"));
    static int bumps;

    static Harness()
    {
        Copy();
        var server = Process.Start(new ProcessStartInfo("python3", $"-u -m http.server 0 --bind 127.0.0.1 --directory \"{Site}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        var port = Regex.Match(server.StandardOutput.ReadLine()!, @"port (\d+)").Groups[1].Value;
        Environment.SetEnvironmentVariable("CYTETEC_GALLERY", "http://127.0.0.1:" + port);
        // The tests run in an app domain of their own, which is unloaded when their run ends.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => { server.Kill(); Directory.Delete(Site, true); };
    }

    static string FindStand()
    {
        for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(Path.Combine(dir, "stubs/gallery"))) return Path.Combine(dir, "stubs/gallery");
        throw new DirectoryNotFoundException("stubs/gallery");
    }

    static void Copy()
    {
        if (Directory.Exists(Site)) Directory.Delete(Site, true);
        foreach (var file in Directory.EnumerateFiles(Stand, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(Site, file.Substring(Stand.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
    }

    /// <summary>The Gallery as shipped, no settings, state, downloads or Run value, and these monitors.</summary>
    public static void Reset(string monitors = "1920x1080", Settings? settings = null)
    {
        Copy();
        foreach (var dir in new[] { Store.SettingsDir, Store.LocalDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("The Wall Changer", false);
        Monitors(monitors);
        if (settings != null) Store.Save(settings);
    }

    /// <summary>A reset, and an engine that has put a wallpaper on every monitor.</summary>
    public static async Task<Engine> Running(string monitors = "1920x1080", Settings? settings = null)
    {
        Reset(monitors, settings ?? new Settings());
        var engine = new Engine();
        await engine.ChangeNow();
        return engine;
    }

    public static void Monitors(string sizes) => Environment.SetEnvironmentVariable("DESKTOP_MONITORS", sizes);

    /// <summary>What the desktop shows, monitor by monitor.</summary>
    public static List<string> Desktop() => DesktopWallpaper.Displays().Select(d => DesktopWallpaper.Get(d.Id)).ToList();

    /// <summary>The keys of the wallpapers the engine records, monitor by monitor.</summary>
    public static List<string?> Keys(Engine e) =>
        DesktopWallpaper.Displays().Select(d => e.State.Current.TryGetValue(d.Id, out var s) ? s.Key : null).ToList();

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string? RunValue()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue("The Wall Changer") as string;
    }

    public static string Served(string path) => File.ReadAllText(Path.Combine(Site, path));

    /// <summary>Writes a file of the Gallery, dated after all it served before.</summary>
    public static void Serve(string path, string text)
    {
        var file = Path.Combine(Site, path);
        if (text.Length == 0) { File.Delete(file); return; }
        File.WriteAllText(file, text);
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(2 * ++bumps));
    }

    /// <summary>Adds a wallpaper to the Gallery, with a copy of a served image of its shape.</summary>
    public static void Publish(string key, bool portrait, string date)
    {
        var file = $"assets/wallpapers/{key}.png";
        File.Copy(Path.Combine(Site, "assets/wallpapers", portrait ? "tower-midday.png" : "forest-noon.png"), Path.Combine(Site, file));
        var entry = $$"""{"key":"{{key}}","url":"/wallpapers/{{key}}.html","file":"/{{file}}","date":"{{date}}","time":"12:00","orient":"{{(portrait ? "portrait" : "landscape")}}","size":{{new FileInfo(Path.Combine(Site, file)).Length}}},""";
        Serve("assets/manifest.json", Served("assets/manifest.json").Replace("\"wallpapers\": [", "\"wallpapers\": [" + entry));
    }

    /// <summary>
    /// The program's UI thread, running a message loop; one for the whole run, since Mono's Windows
    /// Forms posts every await back to the thread that first made its synchronization context.
    /// </summary>
    static readonly Control Ui = StartUi();

    static Control StartUi()
    {
        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ui = new Control();
            _ = ui.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }

    /// <summary>Runs the body on the UI thread, rethrows what it threw, and closes the windows it left.</summary>
    public static void OnUi(Action body)
    {
        ExceptionDispatchInfo? error = null;
        Ui.Invoke(new Action(() =>
        {
            try { body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose(); }
        }));
        error?.Throw();
    }

    /// <summary>The tray program started as Main starts it, on the UI thread, quit when the body ends.</summary>
    public static void Tray(Action<TrayApp, Engine> body, EventWaitHandle? show = null) => OnUi(() =>
    {
        var app = new TrayApp(false, show ?? new EventWaitHandle(false, EventResetMode.AutoReset));
        try { body(app, Field<Engine>(app, "engine")); }
        finally
        {
            app.ExitThread();
            // What its start left running finishes now, not in the next test.
            var end = DateTime.Now.AddSeconds(0.5);
            Pump(() => DateTime.Now > end);
        }
    });

    /// <summary>Runs the UI thread's messages until the condition holds.</summary>
    public static void Pump(Func<bool> until, double seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs the UI thread's messages until the task is done, and rethrows what it threw.</summary>
    public static void Wait(Task task)
    {
        Pump(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public static object? Call(Type type, object? o, string name, params object?[] args) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(o, args);

    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}
