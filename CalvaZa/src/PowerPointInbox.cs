/*
 * Events pass between the PowerPoint add-in and the activity queue through the file system.
 * SetRoom stores the active room in _roomId and writes it to a flag file, or deletes that file
 * when no room is active. Every two seconds a timer runs Collect, which takes up to 500 inbox JSON
 * files in ordinal name order, turns each into an ActivityEvent with Parse, enqueues it and
 * deletes the file. Diagnostics separately gathers registry values and the add-in's state file
 * into one object.
 */
using System.Text.Json;

namespace CalvaZa;

/// <summary>
/// Odbiór zdarzeń z dodatku PowerPoint (<c>activity\inbox</c> w katalogu danych, <see cref="AppInfo.DataDir"/>):
/// deklarowanie pokoju aktywnego („znacznik obecności”), wczytywanie plików od
/// dodatku i przekazywanie ich do <see cref="ActivityQueue"/>.
/// </summary>
internal sealed class PowerPointInbox : IDisposable
{
    private readonly ActivityQueue _queue;
    private readonly Timer _timer;
    /// <summary>
    /// SetRoom writes this field on the caller's thread and Collect reads it on a timer thread.
    /// volatile lets the timer see the latest value.
    /// </summary>
    private volatile int _roomId;
    /// <summary>
    /// The field is 1 while Collect runs. A tick that arrives during a long pass sees 1 and returns
    /// at once, so passes never overlap.
    /// </summary>
    private int _busy;

    private static string InboxDir => Path.Combine(AppInfo.ActivityDir, "inbox");
    private static string FlagFile => Path.Combine(AppInfo.ActivityDir, "powerpoint.on");

    public PowerPointInbox(ActivityQueue queue)
    {
        _queue = queue;
        _timer = new Timer(_ => Collect(),
                           null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Deklaruje w systemie plików, który pokój jest aktywny (albo żaden, gdy
    /// <paramref name="roomId"/> wynosi 0 lub mniej). Dodatek przypisuje zdarzenia
    /// do ostatnio zadeklarowanego pokoju.
    /// </summary>
    public void SetRoom(int roomId)
    {
        _roomId = roomId;
        try
        {
            if (roomId > 0)
            {
                Directory.CreateDirectory(AppInfo.ActivityDir);
                // The room number is written as plain decimal text, for example "12". A later call
                // overwrites it.
                File.WriteAllText(FlagFile, roomId.ToString());
            }
            else if (File.Exists(FlagFile))
            {
                File.Delete(FlagFile);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Dziennik aktywności: znacznik dla dodatku PowerPointa: " + e.Message);
        }
    }

    private void Collect()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return;
        }
        try
        {
            if (!Directory.Exists(InboxDir))
            {
                return;
            }
            foreach (var path in Directory.EnumerateFiles(InboxDir, "*.json")
                                          .OrderBy(p => p, StringComparer.Ordinal)
                                          .Take(500).ToList())
            {
                try
                {
                    // While no room is active, the file is still deleted below, so its event is
                    // dropped rather than kept for later.
                    if (_roomId > 0)
                    {
                        _queue.Enqueue(Parse(File.ReadAllText(path), _roomId));
                    }
                    // An IOException or access error from reading, enqueuing or deleting is caught
                    // by the outer handler. That ends this pass and leaves the file for a later
                    // tick.
                    File.Delete(path);
                }
                catch (Exception e) when (e is JsonException or FormatException
                                            or InvalidOperationException
                                            or KeyNotFoundException)
                {
                    // Plik uszkodzony albo pisany w tym samym momencie — nie blokuj
                    // kolejki; plik usuwamy, żeby odbiorca nie zapętlił się.
                    Log.Warn("Dziennik aktywności: nieczytelne zdarzenie z PowerPointa "
                             + Path.GetFileName(path) + ": " + e.Message);
                    File.Delete(path);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Dziennik aktywności: odbiór zdarzeń z PowerPointa: " + e.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private static ActivityEvent Parse(string json, int currentRoom)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing event_type makes GetProperty throw KeyNotFoundException, and a non-string
        // value makes GetString throw InvalidOperationException. Collect treats both as unreadable
        // and deletes the file, and a type not starting with "ppt." goes the same way through
        // FormatException.
        var type = root.GetProperty("event_type").GetString() ?? "";
        if (!type.StartsWith("ppt.", StringComparison.Ordinal))
        {
            throw new FormatException("nieoczekiwany typ " + type);
        }

        var metadata = new Dictionary<string, object?>();
        if (root.TryGetProperty("metadata", out var md) && md.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in md.EnumerateObject())
            {
                // Each value is cloned so it stays valid after the JsonDocument is disposed at the
                // end of Parse.
                metadata[p.Name] = p.Value.Clone();
            }
        }

        return new ActivityEvent
        {
            EventId = Guid.Parse(root.GetProperty("event_id").GetString() ?? "").ToString(),
            EventType = type,
            Source = "powerpoint",
            OccurredAt = DateTimeOffset.Parse(root.GetProperty("occurred_at").GetString() ?? "",
                                              System.Globalization.CultureInfo.InvariantCulture),
            RoomId = root.TryGetProperty("room_id", out var ri) && ri.TryGetInt32(out var r) && r > 0
                         ? r : currentRoom,
            FilePath = root.TryGetProperty("file_path", out var fp) && fp.ValueKind == JsonValueKind.String
                           ? fp.GetString() : null,
            Metadata = metadata,
        };
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>Stan dodatku PowerPoint do diagnostyki.</summary>
    public static object Diagnostics()
    {
        // Each source fails on its own. A registry access error leaves the fields not yet read at
        // null or false, and a missing or unreadable state file leaves addin_state null.
        int? loadBehaviour = null;
        bool disabled = false;
        string? platform = null;
        JsonElement? addinState = null;
        const string key = @"Software\Microsoft\Office\PowerPoint\Addins\CalvaZa.PowerPointAddin";
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
            // LoadBehavior is kept only when it is stored as a 32-bit value. Any other type or a
            // missing key gives null.
            loadBehaviour = k?.GetValue("LoadBehavior") as int?;
            using var dis = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Office\16.0\PowerPoint\Resiliency\DisabledItems");
            // The result is true only when some binary value under the key decodes as UTF-16 to
            // text containing the fixed marker, compared without regard to case. A missing key
            // gives false.
            disabled = dis?.GetValueNames().Any(n =>
                dis.GetValue(n) is byte[] b
                && System.Text.Encoding.Unicode.GetString(b).Contains("cmapptaddin",
                                                                     StringComparison.OrdinalIgnoreCase)) == true;
            using var office = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
            platform = office?.GetValue("Platform") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException
                                   or UnauthorizedAccessException or IOException)
        {
            // Brak dostępu do rejestru — to tylko diagnostyka, nie reguła.
        }

        try
        {
            var path = Path.Combine(AppInfo.DataDir, "powerpoint-addin.json");
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // The root is cloned so it outlives the disposed document and can be serialized
                // later.
                addinState = doc.RootElement.Clone();
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        // The anonymous member names are the keys the report will carry.
        return new
        {
            addin_load_behavior = loadBehaviour,
            addin_disabled_by_office = disabled,
            office_platform = platform,
            addin_state = addinState,
        };
    }
}
