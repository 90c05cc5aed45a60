/*
 * Queues PowerPoint activity as small JSON files in an inbox directory for a separate reader, and
 * declares the COM event and add-in contract interfaces locally. Inbox resolves one data directory
 * when the type initialises and builds the inbox, flag, status and log paths from it. Write runs
 * only while the flag file holds a positive room number. It builds the JSON by hand through Prop
 * and Str, then renames a finished temp file into the inbox. WriteStatus replaces a single status
 * file, and failures in both go to Log, which swallows its own errors.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalvaZa.PowerPointAddin
{
    internal static class Inbox
    {
        /// <summary>
        /// Upper bound on finished *.json files waiting in the inbox; once it is reached, Write
        /// drops new events without logging them.
        /// </summary>
        private const int MaxInboxFiles = 20000;

        // Katalog danych Menedżera fontów mógł zostać przeniesiony w ustawieniach
        // programu Menedżer fontów (MILEDEX_FM_DATA_DIR). Dodatek czyta go z tej zmiennej
        // środowiskowej, a gdy jej brak — używa domyślnego katalogu ~\CMA\FontManager.
        private static readonly string DataDir = ResolveDataDir();
        /// <summary>
        /// Static initialisers run in textual order, so DataDir must stay declared before the four
        /// paths combined from it.
        /// </summary>
        private static readonly string ActivityDir = System.IO.Path.Combine(DataDir, "activity");
        private static readonly string InboxDir = System.IO.Path.Combine(ActivityDir, "inbox");
        private static readonly string FlagFile = System.IO.Path.Combine(ActivityDir, "powerpoint.on");
        private static readonly string LogFile = System.IO.Path.Combine(DataDir, "logs", "powerpoint-addin.log");
        /// <summary>
        /// Last flag-file result, where null means no room; it is reused for 5 s after
        /// _roomCheckedAt.
        /// </summary>
        private static Int32? _roomCache;
        /// <summary>
        /// MinValue makes the first Room read go to disk.
        /// </summary>
        private static DateTime _roomCheckedAt = DateTime.MinValue;
        /// <summary>
        /// Appended to file names so that two events written within the same tick still sort in the
        /// order they were written.
        /// </summary>
        private static int _sequence;

        private static string ResolveDataDir()
        {
            // An empty variable counts as unset and falls back to MILEDEX\FontManager under the
            // local application data folder; any other value is used as given.
            string set = Environment.GetEnvironmentVariable("MILEDEX_FM_DATA_DIR");
            if (string.IsNullOrEmpty(set))
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MILEDEX", "FontManager");
            return set;
        }

        /// <summary>Pokój z pliku flagi, odczytywany najwyżej co 5 s.</summary>
        public static Int32? Room
        {
            get
            {
                // Example: a read at t=0 s hits the file, reads at t=3 s return the cached value,
                // and the first read at or after t=5 s reads the file again.
                if ((DateTime.UtcNow - _roomCheckedAt).TotalSeconds < 5)
                    return _roomCache;
                // The timestamp is set before the read, so a missing or unreadable flag file is
                // also retried only every 5 s, not on each call.
                _roomCheckedAt = DateTime.UtcNow;
                try
                {
                    // The trimmed text must parse as a positive Int32: 42 followed by a newline
                    // gives 42, while 0, -3, an empty file or non-numeric text give null.
                    _roomCache = System.IO.File.Exists(FlagFile)
                        && Int32.TryParse(System.IO.File.ReadAllText(FlagFile).Trim(), out int room)
                        && room > 0 ? room : null;
                }
                catch (Exception)
                {
                    _roomCache = null;
                }
                return _roomCache;
            }
        }

        /// <summary>
        /// Writes one event file for the current room, or nothing when Room is null. Metadata
        /// entries with null values are left out entirely, and a failure at any step is logged, not
        /// thrown.
        /// </summary>
        public static void Write(string eventType, string filePath, System.Collections.Generic.Dictionary<string, object> metadata)
        {
            Int32? room = Room;
            if (!room.HasValue)
                return;
            try
            {
                System.IO.Directory.CreateDirectory(InboxDir);
                // Counts only finished files; the .tmp name used below does not match this
                // pattern, so files being written are not counted.
                if (System.IO.Directory.GetFiles(InboxDir, "*.json").Length >= MaxInboxFiles)
                    return;
                string id = Guid.NewGuid().ToString();
                // Keys are written in a fixed order: event_id, event_type, occurred_at, room_id
                // and file_path, then a nested metadata object.
                var sb = new System.Text.StringBuilder("{");
                Prop(sb, "event_id", id).Append(',');
                Prop(sb, "event_type", eventType).Append(',');
                // Round-trip format keeps the local UTC offset, unlike the UTC ticks used in the
                // file name.
                Prop(sb, "occurred_at", DateTimeOffset.Now.ToString("o",
                    System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                Prop(sb, "room_id", room.Value).Append(',');
                Prop(sb, "file_path", filePath).Append(",\"metadata\":{");
                // first controls comma placement, so skipped null entries leave no stray
                // separator; an empty or all-null dictionary yields "metadata":{}.
                bool first = true;
                // A null metadata dictionary throws here and ends up as a log entry, with no file
                // written.
                foreach (var pair in metadata)
                {
                    if (pair.Value == null)
                        continue;
                    if (!first)
                        sb.Append(',');
                    Prop(sb, pair.Key, pair.Value);
                    first = false;
                }
                sb.Append("}}");
                // Zero-padded ticks and sequence make names sort by creation time as plain
                // strings: ticks 638000000000000000 become 00638000000000000000, and the third
                // event becomes 000003. The GUID keeps names unique across processes.
                string name = DateTime.UtcNow.Ticks.ToString("D20") + "-" + (++_sequence).ToString("D6") + "-" + id + ".json";
                string tmp = System.IO.Path.Combine(InboxDir, name + ".tmp");
                // UTF8Encoding(false) writes no byte order mark.
                System.IO.File.WriteAllText(tmp, sb.ToString(), new System.Text.UTF8Encoding(false));
                // The .json name appears only once the full content is on disk, so the
                // write-then-rename order must be kept.
                System.IO.File.Move(tmp, System.IO.Path.Combine(InboxDir, name));
            }
            catch (Exception ex)
            {
                Log("Zapis zdarzenia " + eventType + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Appends "name":value. null, bool, int, long and double become JSON literals; any other
        /// type, float and decimal included, is written as a quoted invariant-culture string.
        /// </summary>
        private static System.Text.StringBuilder Prop(System.Text.StringBuilder sb, string name, object value)
        {
            Str(sb, name).Append(':');
            if (value == null)
                return sb.Append("null");
            if (value is bool b)
                return sb.Append(b ? "true" : "false");
            if (value is int i)
                return sb.Append(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (value is long n)
                return sb.Append(n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Keeps at most three decimals, so 1.23456 becomes 1.235 and 2.0 becomes 2.
            if (value is double d)
                return sb.Append(d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return Str(sb, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Appends s as a quoted JSON string; a null s is written as an empty string.
        /// </summary>
        private static System.Text.StringBuilder Str(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.Append('"');
        }

        /// <summary>
        /// Unlike Write, this does not depend on Room and does not create DataDir; it writes only
        /// when the directory already exists.
        /// </summary>
        public static void WriteStatus(string officeVersion, string officeBuild)
        {
            try
            {
                if (!System.IO.Directory.Exists(DataDir))
                    return;
                string addinVersion = System.Diagnostics.FileVersionInfo
                    .GetVersionInfo(typeof(Inbox).Assembly.Location).FileVersion;
                var sb = new System.Text.StringBuilder("{");
                Prop(sb, "addin_version", addinVersion).Append(',');
                Prop(sb, "office_version", officeVersion + "." + officeBuild).Append(',');
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so bitness is 32 or
                // 64.
                Prop(sb, "bitness", IntPtr.Size * 8).Append(',');
                Prop(sb, "started_at", DateTimeOffset.Now.ToString("o",
                    System.Globalization.CultureInfo.InvariantCulture)).Append('}');
                string path = System.IO.Path.Combine(DataDir, "powerpoint-addin.json");
                System.IO.File.WriteAllText(path + ".tmp", sb.ToString(), new System.Text.UTF8Encoding(false));
                // Copy with overwrite replaces any status file from an earlier start; the temp
                // file is deleted only after the copy succeeds.
                System.IO.File.Copy(path + ".tmp", path, true);
                System.IO.File.Delete(path + ".tmp");
            }
            catch (Exception ex)
            {
                Log("Zapis stanu dodatku: " + ex.Message);
            }
        }

        /// <summary>
        /// Errors are swallowed here because Log is the error path for Write and WriteStatus and
        /// must not throw back into them.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogFile));
                var info = new System.IO.FileInfo(LogFile);
                // There is no rotation: once the log exceeds 1 MiB (1,048,576 bytes) it is
                // deleted, and the next line starts a new file.
                if (info.Exists && info.Length > 1024 * 1024)
                    System.IO.File.Delete(LogFile);
                System.IO.File.AppendAllText(LogFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Interfejs zdarzeń aplikacji PowerPoint, zadeklarowany lokalnie, by dodatek
    /// nie wymagał bibliotek Primary Interop Assemblies.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual),
     Guid("914934C2-5A91-11CF-8700-00AA0060263B")]
    public interface EApplication
    {
        /// <summary>
        /// The DispIds 2001 to 2033 and the method order identify the events to the COM caller, so
        /// neither should be changed or reordered.
        /// </summary>
        [DispId(2001)]
        void WindowSelectionChange([MarshalAs(UnmanagedType.IDispatch)] object sel);
        /// <summary>
        /// VariantBool parameters marshal as VARIANT_BOOL; a handler sets cancel to true to ask
        /// PowerPoint to cancel the action.
        /// </summary>
        [DispId(2002)]
        void WindowBeforeRightClick([MarshalAs(UnmanagedType.IDispatch)] object sel, [MarshalAs(UnmanagedType.VariantBool)] ref bool cancel);
        [DispId(2003)]
        void WindowBeforeDoubleClick([MarshalAs(UnmanagedType.IDispatch)] object sel, [MarshalAs(UnmanagedType.VariantBool)] ref bool cancel);
        [DispId(2004)]
        void PresentationClose([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2005)]
        void PresentationSave([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2006)]
        void PresentationOpen([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2007)]
        void NewPresentation([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2008)]
        void PresentationNewSlide([MarshalAs(UnmanagedType.IDispatch)] object sld);
        [DispId(2009)]
        void WindowActivate([MarshalAs(UnmanagedType.IDispatch)] object pres, [MarshalAs(UnmanagedType.IDispatch)] object wn);
        [DispId(2010)]
        void WindowDeactivate([MarshalAs(UnmanagedType.IDispatch)] object pres, [MarshalAs(UnmanagedType.IDispatch)] object wn);
        [DispId(2011)]
        void SlideShowBegin([MarshalAs(UnmanagedType.IDispatch)] object wn);
        [DispId(2012)]
        void SlideShowNextBuild([MarshalAs(UnmanagedType.IDispatch)] object wn);
        [DispId(2013)]
        void SlideShowNextSlide([MarshalAs(UnmanagedType.IDispatch)] object wn);
        [DispId(2014)]
        void SlideShowEnd([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2015)]
        void PresentationPrint([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2016)]
        void SlideSelectionChanged([MarshalAs(UnmanagedType.IDispatch)] object sldRange);
        [DispId(2017)]
        void ColorSchemeChanged([MarshalAs(UnmanagedType.IDispatch)] object sldRange);
        [DispId(2018)]
        void PresentationBeforeSave([MarshalAs(UnmanagedType.IDispatch)] object pres, [MarshalAs(UnmanagedType.VariantBool)] ref bool cancel);
        [DispId(2019)]
        void SlideShowNextClick([MarshalAs(UnmanagedType.IDispatch)] object wn, [MarshalAs(UnmanagedType.IDispatch)] object nEffect);
        [DispId(2020)]
        void AfterNewPresentation([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2021)]
        void AfterPresentationOpen([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2022)]
        void PresentationSync([MarshalAs(UnmanagedType.IDispatch)] object pres, int syncEventType);
        [DispId(2023)]
        void SlideShowOnNext([MarshalAs(UnmanagedType.IDispatch)] object wn);
        [DispId(2024)]
        void SlideShowOnPrevious([MarshalAs(UnmanagedType.IDispatch)] object wn);
        [DispId(2025)]
        void PresentationBeforeClose([MarshalAs(UnmanagedType.IDispatch)] object pres, [MarshalAs(UnmanagedType.VariantBool)] ref bool cancel);
        [DispId(2026)]
        void ProtectedViewWindowOpen([MarshalAs(UnmanagedType.IDispatch)] object protViewWindow);
        [DispId(2027)]
        void ProtectedViewWindowBeforeEdit([MarshalAs(UnmanagedType.IDispatch)] object protViewWindow, [MarshalAs(UnmanagedType.VariantBool)] ref bool cancel);
        [DispId(2028)]
        void ProtectedViewWindowBeforeClose([MarshalAs(UnmanagedType.IDispatch)] object protViewWindow, int closeReason, [MarshalAs(UnmanagedType.VariantBool)] ref bool cancel);
        [DispId(2029)]
        void ProtectedViewWindowActivate([MarshalAs(UnmanagedType.IDispatch)] object protViewWindow);
        [DispId(2030)]
        void ProtectedViewWindowDeactivate([MarshalAs(UnmanagedType.IDispatch)] object protViewWindow);
        [DispId(2031)]
        void PresentationCloseFinal([MarshalAs(UnmanagedType.IDispatch)] object pres);
        [DispId(2032)]
        void AfterDragDropOnSlide([MarshalAs(UnmanagedType.IDispatch)] object sld, float x, float y);
        [DispId(2033)]
        void AfterShapeSizeChange([MarshalAs(UnmanagedType.IDispatch)] object shp);
    }

    /// <summary>
    /// Wspólny interfejs kontraktu dodatków COM Office, zadeklarowany lokalnie, by
    /// dodatek nie wymagał zewnętrznych bibliotek.
    /// </summary>
    [ComImport, Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// application is the host object passed as IDispatch. custom arrives as a SAFEARRAY of
        /// VARIANTs, which is why every method takes custom as ref Array.
        /// </summary>
        [DispId(1)]
        void OnConnection(
            [In, MarshalAs(UnmanagedType.IDispatch)] object application,
            [In] int connectMode,
            [In, MarshalAs(UnmanagedType.IDispatch)] object addInInst,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(2)]
        void OnDisconnection(
            [In] int removeMode,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(3)]
        void OnAddInsUpdate([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(4)]
        void OnStartupComplete([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(5)]
        void OnBeginShutdown([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
    }
}
