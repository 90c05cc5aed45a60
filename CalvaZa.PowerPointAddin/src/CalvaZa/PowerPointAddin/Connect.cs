/*
 * Reports a presenter's work in PowerPoint as typed events with file metadata, combining COM
 * events with a two-second poll. OnConnection subscribes an EventSink to the application's event
 * connection point, and the sink forwards each event to this class. Opening, creation, closing and
 * slide shows are reported straight from their handlers, while confirmed saves, edits and slide
 * additions, deletions and reorders are found by Poll comparing each presentation with a PresState
 * snapshot. Snapshots live in _states, keyed by COM identity, are created lazily by Track, and are
 * dropped on close, when Poll no longer sees the presentation, or at shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace CalvaZa.PowerPointAddin
{
    /// <summary>
    /// Dodatek do PowerPointa raportujący pracę prowadzącego. Zdarzenia: otwarcie/utworzenie/zmiana/zapis/zamknięcie
    /// prezentacji, początek, numer slajdu i koniec pokazu, dodanie/usunięcie/przestawienie slajdów, zapis pod nową nazwą.
    /// </summary>
    [ComVisible(true)]
    [Guid("DB0D8163-178E-4942-A471-ED82168348C3")]
    [ProgId("CalvaZa.PowerPointAddin")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Connect : IDTExtensibility2, EApplication
    {
        /// <summary>
        /// Office tri-state booleans report true as -1, so flags such as ReadOnly and Saved are
        /// compared with this value rather than cast to bool.
        /// </summary>
        private const int MsoTrue = -1;

        private dynamic? _app;
        /// <summary>
        /// Kept with _cookie so Shutdown can unsubscribe the same sink that OnConnection
        /// registered.
        /// </summary>
        private IConnectionPoint? _connectionPoint;
        private int _cookie;
        private EventSink? _sink;
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that created it, through that thread's
        /// message loop.
        /// </summary>
        private System.Windows.Forms.Timer? _timer;

        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
        {
            try
            {
                // Stored before anything else can fail, because OnStartupComplete and Poll read
                // the application only through this field.
                _app = application;
                // Publishing this instance through the add-in object is optional, so a failure
                // here is ignored and does not stop the subscription below.
                try { ((dynamic)addInInst).Object = this; } catch { }

                var cpc = (IConnectionPointContainer)application;
                var sinkId = typeof(EApplication).GUID;
                // The connection point is looked up by the GUID of the EApplication interface,
                // which both this class and EventSink implement.
                cpc.FindConnectionPoint(ref sinkId, out _connectionPoint);
                _sink = new EventSink(this);
                // The returned cookie is the only handle Unadvise accepts later.
                _connectionPoint.Advise(_sink, out _cookie);

                _timer = new System.Windows.Forms.Timer { Interval = 2000 };
                _timer.Tick += (s, e) => Poll();
                _timer.Start();

                // The log line records the assembly version, the connect mode and whether
                // Inbox.Room is set, because Poll does nothing while Room is null.
                Inbox.Log($"Start dodatku {typeof(Connect).Assembly.GetName().Version} (tryb {connectMode}), dziennik: "
                          + (Inbox.Room is { } room ? $"włączony, sala {room}" : "wyłączony"));
                Inbox.WriteStatus((string)((dynamic)application).Version, (string)((dynamic)application).Build);
            }
            catch (Exception ex) { Inbox.Log($"Start dodatku: {ex}"); }
        }

        public void OnDisconnection(int removeMode, ref Array custom) => Shutdown();
        public void OnAddInsUpdate(ref Array custom) { }

        /// <summary>
        /// Presentations already open when the add-in loads raise no open event, so they are
        /// reported here, marked with opened_with_powerpoint; the OpenLogged flag keeps
        /// AfterPresentationOpen from reporting the same one twice.
        /// </summary>
        public void OnStartupComplete(ref Array custom) => Safe(() =>
        {
            // prezentacje otwarte przed startem dodatku
            foreach (object pres in (System.Collections.IEnumerable)_app.Presentations)
            {
                var st = Track(pres, out _);
                if (!st.OpenLogged)
                {
                    st.OpenLogged = true;
                    Emit("ppt.opened", pres, st, new()
                    {
                        ["slides"] = st.SlideIds.Count,
                        ["read_only"] = ((dynamic)pres).ReadOnly == MsoTrue,
                        ["opened_with_powerpoint"] = true
                    });
                }
            }
        });

        public void OnBeginShutdown(ref Array custom) => Shutdown();

        /// <summary>
        /// Called from both OnDisconnection and OnBeginShutdown; on the second call the timer and
        /// connection point are already null, so only the clear and null assignments repeat.
        /// </summary>
        private void Shutdown()
        {
            try
            {
                _timer?.Stop(); _timer?.Dispose(); _timer = null;
                if (_connectionPoint != null)
                {
                    // Unsubscribing before releasing the wrapper keeps PowerPoint from calling a
                    // sink that is about to be dropped.
                    _connectionPoint.Unadvise(_cookie);
                    Marshal.ReleaseComObject(_connectionPoint);
                    _connectionPoint = null;
                }
                _sink = null;
                _states.Clear();
                _app = null;
            }
            catch (Exception ex) { Inbox.Log($"Zamknięcie dodatku: {ex.Message}"); }
        }

        // --- zdarzenia prezentacji ---

        public void AfterPresentationOpen(object pres) => Safe(() =>
        {
            var st = Track(pres, out _);
            // Either this handler or OnStartupComplete may see a presentation first; whichever
            // comes first reports it.
            if (st.OpenLogged) return;
            st.OpenLogged = true;
            Emit("ppt.opened", pres, st, new()
            {
                ["slides"] = st.SlideIds.Count,
                ["read_only"] = ((dynamic)pres).ReadOnly == MsoTrue
            });
        });

        public void AfterNewPresentation(object pres) => Safe(() =>
        {
            var st = Track(pres, out _);
            // Setting the flag stops OnStartupComplete from also reporting a created presentation
            // as opened.
            st.OpenLogged = true;
            Emit("ppt.created", pres, st, new() { ["slides"] = st.SlideIds.Count });
        });

        /// <summary>Przed zapisem zapamiętuje ścieżkę i czas; zapis (lub zapis pod nową nazwą) potwierdza sondowanie.</summary>
        public void PresentationBeforeSave(object pres, ref bool cancel) => Safe(() =>
        {
            var st = Track(pres, out _);
            // Records the path before the save so ConfirmSave can tell a save under a new name
            // from a save in place; the save itself is confirmed later by Poll, not here.
            st.SaveFrom = (string)((dynamic)pres).FullName;
            st.SaveStarted = DateTime.UtcNow;
        });

        public void PresentationCloseFinal(object pres) => Safe(() =>
        {
            var key = Key(pres);
            // TryGetValue leaves st null for a presentation never tracked, and the event is still
            // reported.
            _states.TryGetValue(key, out var st);
            _states.Remove(key);
            var path = st?.FullName ?? TryFullName(pres);
            // unsaved_changes is true only when a snapshot exists whose Saved flag is false, so an
            // untracked presentation reports false.
            Inbox.Write("ppt.closed", path, Meta(path, new() { ["unsaved_changes"] = st is { Saved: false } }));
        });

        // --- pokaz slajdów ---

        public void SlideShowBegin(object wn) => Safe(() =>
        {
            object pres = ((dynamic)wn).Presentation;
            var st = Track(pres, out _);
            st.ShowStarted = DateTime.UtcNow;
            // Counters are reset per show so SlideShowEnd reports figures for this run only.
            st.SlidesShown = 0;
            st.LastShownSlide = 0;
            Emit("ppt.show_started", pres, st, new() { ["slides"] = st.SlideIds.Count });
        });

        public void SlideShowNextSlide(object wn) => Safe(() =>
        {
            object pres = ((dynamic)wn).Presentation;
            var st = Track(pres, out _);
            int no = (int)((dynamic)wn).View.Slide.SlideIndex;
            // Repeated events for the same slide are dropped; SlidesShown counts transitions, so
            // showing slides 1, 2, 2, 1 emits three events and ends with SlidesShown 3.
            if (no == st.LastShownSlide) return;
            st.LastShownSlide = no;
            st.SlidesShown++;
            Emit("ppt.slide_changed", pres, st, new()
            {
                ["slide"] = no,
                ["slides"] = st.SlideIds.Count,
                ["show_position"] = (int)((dynamic)wn).View.CurrentShowPosition
            });
        });

        public void SlideShowEnd(object pres) => Safe(() =>
        {
            var st = Track(pres, out _);
            Emit("ppt.show_ended", pres, st, new()
            {
                ["duration_seconds"] = st.ShowStarted is { } s ? (int)(DateTime.UtcNow - s).TotalSeconds : null,
                ["slides_shown"] = st.SlidesShown
            });
            st.ShowStarted = null;
        });

        // --- zdarzenia aplikacji, których nie raportujemy ---

        public void WindowSelectionChange(object sel) { }
        /// <summary>
        /// Empty members exist only because EApplication requires them; EventSink forwards every
        /// event here regardless.
        /// </summary>
        public void WindowBeforeRightClick(object sel, ref bool cancel) { }
        public void WindowBeforeDoubleClick(object sel, ref bool cancel) { }
        public void PresentationClose(object pres) { }
        public void PresentationSave(object pres) { }
        public void PresentationOpen(object pres) { }
        public void NewPresentation(object pres) { }
        public void PresentationNewSlide(object sld) { }
        public void WindowActivate(object pres, object wn) { }
        public void WindowDeactivate(object pres, object wn) { }
        public void SlideShowNextBuild(object wn) { }
        public void PresentationPrint(object pres) { }
        public void SlideSelectionChanged(object sldRange) { }
        public void ColorSchemeChanged(object sldRange) { }
        public void SlideShowNextClick(object wn, object nEffect) { }
        public void PresentationSync(object pres, int syncEventType) { }
        public void SlideShowOnNext(object wn) { }
        public void SlideShowOnPrevious(object wn) { }
        public void PresentationBeforeClose(object pres, ref bool cancel) { }
        public void ProtectedViewWindowOpen(object protViewWindow) { }
        public void ProtectedViewWindowBeforeEdit(object protViewWindow, ref bool cancel) { }
        public void ProtectedViewWindowBeforeClose(object protViewWindow, int closeReason, ref bool cancel) { }
        public void ProtectedViewWindowActivate(object protViewWindow) { }
        public void ProtectedViewWindowDeactivate(object protViewWindow) { }
        public void AfterDragDropOnSlide(object sld, float x, float y) { }
        public void AfterShapeSizeChange(object shp) { }

        // --- sondowanie ---

        private void Poll() => Safe(() =>
        {
            // Polling pauses while any slide show is running and while Inbox.Room is null; during
            // those times pending saves wait unconfirmed and closed presentations are not pruned.
            if (_app == null || Inbox.Room is null || (int)_app.SlideShowWindows.Count > 0) { return; }

            var alive = new HashSet<long>();
            foreach (object pres in (System.Collections.IEnumerable)_app.Presentations)
            {
                var st = Track(pres, out var fresh);
                alive.Add(Key(pres));
                // A presentation seen for the first time has its snapshot taken from its current
                // state, so there is nothing to compare until the next tick.
                if (fresh) continue;
                string full = (string)((dynamic)pres).FullName;
                bool saved = (int)((dynamic)pres).Saved == MsoTrue;
                // A pending save is checked before Saved is updated, so the flag used is the one
                // read on this tick.
                if (st.SaveStarted is { })
                    ConfirmSave(pres, st, full, saved);
                // Reported only on the change from saved to unsaved; Saved then stays false, so
                // further edits emit nothing until a save sets it back to true.
                if (st.Saved && !saved)
                    Emit("ppt.modified", pres, st, new() { ["slides"] = st.SlideIds.Count });
                st.Saved = saved;
                st.FullName = full;
                var ids = SlideIds(pres);
                // IDs are compared as sets: old 256, 257, 258 and new 256, 258, 259 give one added
                // and one deleted.
                int added = ids.Except(st.SlideIds).Count();
                int deleted = st.SlideIds.Except(ids).Count();
                if (added > 0)
                    Emit("ppt.slide_added", pres, st, new() { ["count"] = added, ["slides"] = ids.Count });
                if (deleted > 0)
                    Emit("ppt.slide_deleted", pres, st, new() { ["count"] = deleted, ["slides"] = ids.Count });
                // Reordering is checked only when membership is unchanged: old 256, 257 and new
                // 257, 256 emit slides_reordered.
                if (added == 0 && deleted == 0 && !ids.SequenceEqual(st.SlideIds))
                    Emit("ppt.slides_reordered", pres, st, new() { ["slides"] = ids.Count });
                st.SlideIds = ids;
            }
            // Keys are copied into an array first because entries are removed from the dictionary
            // during the loop.
            foreach (var key in _states.Keys.ToArray())
                if (!alive.Contains(key)) _states.Remove(key);
        });

        // --- stan i pomocnicze ---

        private readonly Dictionary<long, PresState> _states = new();

        /// <summary>
        /// Handles one pending save per tick, and ends it by clearing SaveStarted once it reports
        /// saved_as or saved, or once SaveTimeout has passed.
        /// </summary>
        private void ConfirmSave(object pres, PresState st, string fullName, bool saved)
        {
            var startedAt = st.SaveStarted!.Value;
            // A path counts as local when its second character is a drive colon or it starts with
            // a UNC prefix; other names, such as web addresses, go to the flag-based branch.
            var isLocal = fullName.Length > 2 && (fullName[1] == ':' || fullName.StartsWith(@"\\", StringComparison.Ordinal));
            // A path that differs from the one recorded before the save, with the Saved flag now
            // true, is treated as a save under a new name; that check comes first, so such a save
            // never also yields ppt.saved.
            bool renamed = !fullName.Equals(st.SaveFrom, StringComparison.OrdinalIgnoreCase) && saved;

            if (renamed)
            {
                Emit("ppt.saved_as", pres, st, new() { ["old_path"] = st.SaveFrom }, fullName);
                st.SaveStarted = null;
            }
            else if (isLocal && File.Exists(fullName) && File.GetLastWriteTimeUtc(fullName) >= startedAt.AddSeconds(-2))
            {
                Emit("ppt.saved", pres, st, new(), fullName);
                st.SaveStarted = null;
            }
            else if (!isLocal && saved) // adres zdalny — polegamy na flagach
            {
                Emit("ppt.saved", pres, st, new(), fullName);
                st.SaveStarted = null;
            }
            else if (DateTime.UtcNow - startedAt > SaveTimeout)
                st.SaveStarted = null; // zapisu nie potwierdzono — dalej wykryje to stan „modified"
        }

        private PresState Track(object pres, out bool fresh)
        {
            var key = Key(pres);
            // fresh tells Poll to skip comparison for a snapshot it has just taken.
            if (fresh = !_states.TryGetValue(key, out var st))
            {
                st = new PresState
                {
                    FullName = TryFullName(pres),
                    Saved = (int)((dynamic)pres).Saved == MsoTrue,
                    SlideIds = SlideIds(pres)
                };
                _states[key] = st;
            }
            return st;
        }

        private static long Key(object pres)
        {
            // Two runtime wrappers for the same COM object return the same IUnknown pointer, so
            // its address identifies a presentation; the reference this call adds is released at
            // once so the count stays unchanged.
            var unk = Marshal.GetIUnknownForObject(pres);
            Marshal.Release(unk);
            return unk.ToInt64();
        }

        private static List<int> SlideIds(object pres)
        {
            var ids = new List<int>();
            // SlideID values stay with a slide when it moves, which lets Poll tell reordering from
            // additions and deletions; list order follows slide order.
            foreach (dynamic slide in (System.Collections.IEnumerable)((dynamic)pres).Slides)
                ids.Add((int)slide.SlideID);
            return ids;
        }

        private static string? TryFullName(object pres)
        {
            // Reading FullName can throw, for example while a presentation is closing, so null
            // stands for an unknown path.
            try { return (string)((dynamic)pres).FullName; }
            catch { return null; }
        }

        private void Emit(string type, object pres, PresState st, Dictionary<string, object?> extra, string? path = null)
        {
            // The path is taken from the argument first, then the live presentation, then the last
            // value the snapshot saw.
            path ??= TryFullName(pres) ?? st.FullName;
            Inbox.Write(type, path, Meta(path, extra));
        }

        private static Dictionary<string, object?> Meta(string? path, Dictionary<string, object?> extra)
        {
            var data = new Dictionary<string, object?>
            {
                ["file_name"] = path is null ? null : SafeFileName(path)
            };
            // Size and write time are added only for drive-letter paths that exist; UNC and remote
            // paths get just file_name.
            if (path is { Length: > 2 } && path[1] == ':' && File.Exists(path))
            {
                var fi = new FileInfo(path);
                data["size_bytes"] = fi.Length;
                data["modified_at"] = new DateTimeOffset(fi.LastWriteTimeUtc, TimeSpan.Zero).ToString("o");
            }
            // Entries from extra are copied last, so they replace the base keys if a name repeats.
            foreach (var kv in extra) data[kv.Key] = kv.Value;
            return data;
        }

        private static string SafeFileName(string path)
        {
            // Forward slashes are turned into backslashes so a web-style path also yields its last
            // segment, and C:\a\b.pptx gives b.pptx; if Path rejects the string, the whole path is
            // returned.
            try { return Path.GetFileName(path.Replace('/', '\\')); }
            catch (ArgumentException) { return path; }
        }

        private static void Safe(Action action)
        {
            // Every event handler and the poll run through here, so an exception is logged and not
            // passed back to PowerPoint.
            try { action(); }
            catch (Exception ex) { Inbox.Log(ex.ToString()); }
        }

        /// <summary>
        /// How long ConfirmSave keeps waiting for evidence of a save before dropping it.
        /// </summary>
        private static readonly TimeSpan SaveTimeout = TimeSpan.FromMinutes(10);

        /// <summary>Ujście zdarzeń COM aplikacji, przekazujące je do dodatku.</summary>
        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.None)]
        public sealed class EventSink : EApplication
        {
            /// <summary>
            /// Every EApplication event received is passed unchanged to this target, including ref
            /// cancel arguments.
            /// </summary>
            private readonly EApplication _target;
            internal EventSink(EApplication target) => _target = target;

            public void WindowSelectionChange(object sel) => _target.WindowSelectionChange(sel);
            public void WindowBeforeRightClick(object sel, ref bool cancel) => _target.WindowBeforeRightClick(sel, ref cancel);
            public void WindowBeforeDoubleClick(object sel, ref bool cancel) => _target.WindowBeforeDoubleClick(sel, ref cancel);
            public void PresentationClose(object pres) => _target.PresentationClose(pres);
            public void PresentationSave(object pres) => _target.PresentationSave(pres);
            public void PresentationOpen(object pres) => _target.PresentationOpen(pres);
            public void NewPresentation(object pres) => _target.NewPresentation(pres);
            public void PresentationNewSlide(object sld) => _target.PresentationNewSlide(sld);
            public void WindowActivate(object pres, object wn) => _target.WindowActivate(pres, wn);
            public void WindowDeactivate(object pres, object wn) => _target.WindowDeactivate(pres, wn);
            public void SlideShowBegin(object wn) => _target.SlideShowBegin(wn);
            public void SlideShowNextBuild(object wn) => _target.SlideShowNextBuild(wn);
            public void SlideShowNextSlide(object wn) => _target.SlideShowNextSlide(wn);
            public void SlideShowEnd(object pres) => _target.SlideShowEnd(pres);
            public void PresentationPrint(object pres) => _target.PresentationPrint(pres);
            public void SlideSelectionChanged(object sldRange) => _target.SlideSelectionChanged(sldRange);
            public void ColorSchemeChanged(object sldRange) => _target.ColorSchemeChanged(sldRange);
            public void PresentationBeforeSave(object pres, ref bool cancel) => _target.PresentationBeforeSave(pres, ref cancel);
            public void SlideShowNextClick(object wn, object nEffect) => _target.SlideShowNextClick(wn, nEffect);
            public void AfterNewPresentation(object pres) => _target.AfterNewPresentation(pres);
            public void AfterPresentationOpen(object pres) => _target.AfterPresentationOpen(pres);
            public void PresentationSync(object pres, int syncEventType) => _target.PresentationSync(pres, syncEventType);
            public void SlideShowOnNext(object wn) => _target.SlideShowOnNext(wn);
            public void SlideShowOnPrevious(object wn) => _target.SlideShowOnPrevious(wn);
            public void PresentationBeforeClose(object pres, ref bool cancel) => _target.PresentationBeforeClose(pres, ref cancel);
            public void ProtectedViewWindowOpen(object w) => _target.ProtectedViewWindowOpen(w);
            public void ProtectedViewWindowBeforeEdit(object w, ref bool cancel) => _target.ProtectedViewWindowBeforeEdit(w, ref cancel);
            public void ProtectedViewWindowBeforeClose(object w, int reason, ref bool cancel) => _target.ProtectedViewWindowBeforeClose(w, reason, ref cancel);
            public void ProtectedViewWindowActivate(object w) => _target.ProtectedViewWindowActivate(w);
            public void ProtectedViewWindowDeactivate(object w) => _target.ProtectedViewWindowDeactivate(w);
            public void PresentationCloseFinal(object pres) => _target.PresentationCloseFinal(pres);
            public void AfterDragDropOnSlide(object sld, float x, float y) => _target.AfterDragDropOnSlide(sld, x, y);
            public void AfterShapeSizeChange(object shp) => _target.AfterShapeSizeChange(shp);
        }

        /// <summary>
        /// Snapshot of one presentation that Poll diffs against and event handlers update.
        /// </summary>
        private sealed class PresState
        {
            public string? FullName;
            /// <summary>
            /// Path recorded at PresentationBeforeSave, compared by ConfirmSave with the path after
            /// the save.
            /// </summary>
            public string? SaveFrom;
            /// <summary>
            /// Non-null while a save awaits confirmation.
            /// </summary>
            public DateTime? SaveStarted;

            public DateTime? ShowStarted;
            public int SlidesShown;
            /// <summary>
            /// Zero means no slide has been shown yet, since slide indexes start at one.
            /// </summary>
            public int LastShownSlide;
            public bool OpenLogged;
            /// <summary>
            /// Starts as true, but Track replaces it with the presentation's real flag when it
            /// creates a snapshot.
            /// </summary>
            public bool Saved = true;
            public List<int> SlideIds = new();
        }
    }
}
