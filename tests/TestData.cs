/*
 * Shared helpers for the tests. DataDir gives each test a data folder through MILEDEX_FM_DATA_DIR
 * and uninstalls its fonts afterwards. StubServer starts the repository server program on a free
 * loopback port and calls its API. Repo finds the solution root, locates fonts, polls conditions
 * and builds font collections. Because the data folder is set through a process-wide environment
 * variable, the tests in the assembly run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvaZa.Tests;

/// <summary>A data folder of its own (MILEDEX_FM_DATA_DIR) for one test, with config.json for a server.</summary>
internal sealed class DataDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calvaza-test-" + Guid.NewGuid().ToString("N"));

    public DataDir(StubServer? server = null, string? token = null)
    {
        Directory.CreateDirectory(Path);
        // Every path under AppInfo follows this variable, so it must be set before any other code
        // reads those paths.
        Environment.SetEnvironmentVariable("MILEDEX_FM_DATA_DIR", Path);
        if (server is not null)
            File.WriteAllText(AppInfo.ConfigFile, JsonSerializer.Serialize(new { server_url = server.Url, token = token ?? server.Token }));
    }

    public void Dispose()
    {
        // Fonts installed by the test leave the user's fonts folder and registry again.
        var state = SyncState.Load();
        // This uninstalls both the repository fonts and the presentation-folder fonts recorded in
        // the state; installed fonts missing from the state are not touched.
        foreach (var font in state.Installed.Concat(state.LocalFonts))
            FontInstaller.Uninstall(font);
        Environment.SetEnvironmentVariable("MILEDEX_FM_DATA_DIR", null);
        // An IOException on delete is ignored so that cleanup never fails the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>The repository server stand-in (stubs/server), started on a free loopback port.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    public string Data { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calvaza-server-" + Guid.NewGuid().ToString("N"));
    public string Token { get; } = "token-" + Guid.NewGuid().ToString("N");
    public string Url { get; }

    public StubServer()
    {
        // Port 0 asks the system for a free port. The listener is stopped right away so the server
        // process can bind that port, though another program could take it in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        var dll = Repo.File("stubs/server/bin/Debug/net10.0/CalvaZa.StubServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url.TrimEnd('/')} --data \"{Data}\" --token {Token}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Redirected output must be drained, or the server could block once the pipe buffer fills.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // The server counts as ready once an authorized POST to api/sync succeeds; connection
        // failures are retried for up to 30 s.
        Repo.WaitFor(() => { try { Post("api/sync", "{}"); return true; } catch (WebException) { return false; } }, 30);
    }

    /// <summary>
    /// This sends JSON with the server's bearer token; UploadString throws a WebException on an
    /// HTTP error status.
    /// </summary>
    public string Post(string path, string json, string method = "POST")
    {
        using var client = new WebClient();
        client.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        return client.UploadString(Url + path, method, json);
    }

    /// <summary>Adds a font to the repository as an administrator would; returns its id.</summary>
    public string AddFont(string file, string fullName, string? windowsName = null) =>
        (string)JsonNode.Parse(Post("api/fonts", JsonSerializer.Serialize(new
        {
            family = fullName, style = "Book", full_name = fullName, windows_name = windowsName ?? fullName + " (TrueType)",
            file_name = System.IO.Path.GetFileName(file), format = "ttf", sha256 = FontInstaller.FileSha256(file),
            data = Convert.ToBase64String(File.ReadAllBytes(file))
        })))!["id"]!;

    /// <summary>
    /// The settings are written straight into the server's data folder rather than sent through its
    /// API.
    /// </summary>
    public void Settings(object settings) => File.WriteAllText(System.IO.Path.Combine(Data, "settings.json"), JsonSerializer.Serialize(settings));

    public List<JsonNode> Read(string file)
    {
        var path = System.IO.Path.Combine(Data, file);
        // Each non-empty line is one JSON object; a missing file gives an empty list.
        return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => JsonNode.Parse(l)!).ToList() : [];
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited, and that
        // exception is ignored.
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

internal static class Repo
{
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        // The loop walks up from the test output folder until it finds a folder holding
        // CalvaZa.slnx; reaching the file-system root throws.
        while (!System.IO.File.Exists(Path.Combine(dir, "CalvaZa.slnx")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/')) ?? throw new DirectoryNotFoundException("CalvaZa.slnx");
        return dir;
    }

    public static string File(string relative) => Path.Combine(Root, relative);

    public static string Font(string name) => Path.Combine("/usr/share/fonts/truetype/dejavu", name);

    public static void WaitFor(Func<bool> condition, int seconds)
    {
        // The condition is checked before the deadline, so an already-true condition returns at
        // once; after that it is checked every 200 ms.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("warunek nie spełniony w " + seconds + " s");
            Thread.Sleep(200);
            // The tray's own awaits continue on this thread once it holds a window.
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext) Application.DoEvents();
        }
    }

    /// <summary>A ttcf collection of the given fonts: each font's tables follow the header, offsets moved.</summary>
    public static byte[] Collection(params string[] files)
    {
        var fonts = files.Select(System.IO.File.ReadAllBytes).ToList();
        // This is the TTC header of the OpenType format: the "ttcf" tag, version 1.0, then the
        // font count and one 4-byte offset per font, all big-endian.
        var result = new List<byte> { (byte)'t', (byte)'t', (byte)'c', (byte)'f', 0, 1, 0, 0 };
        result.AddRange(BigEndian(fonts.Count));
        // The header takes 12 bytes for tag, version and count, plus 4 per offset. With two fonts
        // that is 20, which is where the first font's data begins.
        var offset = 12 + 4 * fonts.Count;
        var bodies = new List<byte>();
        foreach (var font in fonts)
        {
            var copy = (byte[])font.Clone();
            // numTables is a 16-bit big-endian value at bytes 4-5 of each font's offset table.
            int tables = (copy[4] << 8) | copy[5];
            for (var i = 0; i < tables; i++)
            {
                // Table records start at byte 12 and take 16 bytes each; each record's offset
                // field is 8 bytes in.
                var at = 12 + 16 * i + 8;
                // Table offsets are relative to the font's own start, so adding the font's
                // position in the collection makes them absolute. With two fonts, the first font's
                // offsets move by 20 and the second's by 20 plus the length of the first font.
                BigEndian(((copy[at] << 24) | (copy[at + 1] << 16) | (copy[at + 2] << 8) | copy[at + 3]) + offset + bodies.Count).CopyTo(copy, at);
            }
            result.AddRange(BigEndian(offset + bodies.Count));
            bodies.AddRange(copy);
        }
        result.AddRange(bodies);
        return result.ToArray();
    }

    /// <summary>
    /// The bytes are written most significant first.
    /// </summary>
    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
