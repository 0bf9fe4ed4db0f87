/*
 * Shared set-up for the tests: before any service is touched, LocalApplicationData is pointed at a
 * fresh temporary folder and the stand-ins are started in-process, with SELREVIA_ROBLOX_URL,
 * SELREVIA_SPOTIFY_URL and SELREVIA_LICENSE_URL pointing at them. The helpers make a fresh
 * workspace, write a test tone and wait for the work that async commands start.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NAudio.Wave;
using SelreVia.Services.Storage;
using SelreVia.StandIns;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelreVia.Tests;

internal static class TestEnvironment
{
    public static string TempRoot { get; } = Path.Combine(Path.GetTempPath(), "selrevia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // GetFolderPath gives an empty path for a folder that does not exist, so it is created.
        string appData = Directory.CreateDirectory(Path.Combine(TempRoot, "appdata")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);

        int port = FreePort();
        StandInServer.Start(port);
        foreach (var name in new[] { "SELREVIA_ROBLOX_URL", "SELREVIA_SPOTIFY_URL", "SELREVIA_LICENSE_URL" })
        {
            Environment.SetEnvironmentVariable(name, $"http://127.0.0.1:{port}");
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Switches the program's workspace to a new empty folder, so accounts, history and files
    /// start empty.
    /// </summary>
    public static string FreshWorkspace()
    {
        string root = Path.Combine(TempRoot, "ws-" + Guid.NewGuid().ToString("N"));
        DatabaseService.Instance.SwitchWorkspaceRoot(root, false);
        return root;
    }

    /// <summary>
    /// Writes a 16-bit 440 Hz tone at half scale.
    /// </summary>
    public static string WriteTone(string path, double seconds, int sampleRate = 44100, int channels = 2)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels));
        int frames = (int)(seconds * sampleRate);
        for (int i = 0; i < frames; i++)
        {
            float sample = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / sampleRate);
            for (int c = 0; c < channels; c++) writer.WriteSample(sample);
        }
        return path;
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 30000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(50);
        }
    }
}
