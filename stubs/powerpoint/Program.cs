// Stand-in for PowerPoint, to host the CalvaZa add-in here: loads the add-in assembly, creates the
// class with ProgId CalvaZa.PowerPointAddin, hands it an Application object (presentations,
// slides, slideshow windows) with a connection point for its event sink, and acts out the commands
// of a scenario file, one a line, under a Windows Forms message loop so the add-in's timer ticks:
//   open PATH | new | add-slide | delete-slide | move-slide | edit | save | saveas PATH
//   show-start | show-next | show-end | close | wait MS | quit
// Each command is followed by a pause (2500 ms, or CALVAZA_PPT_PAUSE_MS) so the add-in's 2 s
// polling sees it. Usage: CalvaZa.PowerPointStub.exe ADDIN.dll SCENARIO
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace CalvaZa.PowerPointStub;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("użycie: CalvaZa.PowerPointStub.exe DODATEK.dll SCENARIUSZ");
            return 2;
        }
        var type = System.Reflection.Assembly.LoadFrom(args[0]).GetTypes()
            .First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).OfType<ProgIdAttribute>().Any(p => p.Value == "CalvaZa.PowerPointAddin"));
        var app = new PowerPointApplication();
        var host = new Host(app, Activator.CreateInstance(type), File.ReadAllLines(args[1]));
        host.Start();
        Application.Run();
        return 0;
    }
}

/// <summary>Calls the add-in as PowerPoint does and fires the application events at its sink.</summary>
public sealed class Host
{
    private readonly PowerPointApplication _app;
    private readonly dynamic _addin;
    private readonly Queue<string> _commands;
    private readonly Timer _timer = new();
    private int _nextSlideId = 256;

    public Host(PowerPointApplication app, object addin, IEnumerable<string> commands)
    {
        _app = app;
        _addin = addin;
        _commands = new Queue<string>(commands.Select(c => c.Trim()).Where(c => c.Length > 0 && !c.StartsWith("#")));
        _timer.Tick += (_, _) => Next();
    }

    private dynamic Sink => _app.Point.Sink ?? throw new InvalidOperationException("dodatek nie podłączył ujścia zdarzeń");
    private Presentation Active => _app.Presentations.Items.Last();

    public void Start()
    {
        Array custom = Array.Empty<object>();
        _addin.OnConnection(_app, 0, new AddInObject(), ref custom);
        _addin.OnStartupComplete(ref custom);
        _timer.Interval = 10;
        _timer.Start();
    }

    private void Next()
    {
        _timer.Stop();
        if (_commands.Count == 0)
        {
            Quit();
            return;
        }
        var line = _commands.Dequeue();
        var parts = line.Split(new[] { ' ' }, 2);
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        var pause = int.TryParse(Environment.GetEnvironmentVariable("CALVAZA_PPT_PAUSE_MS"), out var ms) ? ms : 2500;
        Console.WriteLine("> " + line);
        switch (parts[0])
        {
            case "open": Open(arg, false); break;
            case "new": Open("Prezentacja" + (_app.Presentations.Count + 1), true); break;
            case "add-slide": Active.Slides.Add(new Slide(_nextSlideId++)); Active.Saved = 0; break;
            case "delete-slide": Active.Slides.RemoveAt(Active.Slides.Count - 1); Active.Saved = 0; break;
            case "move-slide":
                var first = Active.Slides[0];
                Active.Slides.RemoveAt(0);
                Active.Slides.Add(first);
                Active.Saved = 0;
                break;
            case "edit": Active.Saved = 0; break;
            case "save": Save(Active, Active.FullName); break;
            case "saveas": Save(Active, arg); break;
            case "show-start":
                var window = new SlideShowWindow(Active);
                _app.SlideShowWindows.Items.Add(window);
                Sink.SlideShowBegin(window);
                break;
            case "show-next":
                var show = _app.SlideShowWindows.Items.Last();
                show.View.Position++;
                Sink.SlideShowNextSlide(show);
                break;
            case "show-end":
                var ended = _app.SlideShowWindows.Items.Last();
                _app.SlideShowWindows.Items.Remove(ended);
                Sink.SlideShowEnd(ended.Presentation);
                break;
            case "close":
                var closed = Active;
                _app.Presentations.Items.Remove(closed);
                Sink.PresentationCloseFinal(closed);
                break;
            case "wait": pause = int.Parse(arg); break;
            case "quit": Quit(); return;
            default: Console.Error.WriteLine("nieznane polecenie: " + line); break;
        }
        _timer.Interval = Math.Max(pause, 1);
        _timer.Start();
    }

    private void Open(string path, bool created)
    {
        var pres = new Presentation(path) { Saved = created ? 0 : -1 };
        for (var i = 0; i < 3; i++) pres.Slides.Add(new Slide(_nextSlideId++));
        _app.Presentations.Items.Add(pres);
        if (created) Sink.AfterNewPresentation(pres);
        else Sink.AfterPresentationOpen(pres);
    }

    private void Save(Presentation pres, string path)
    {
        var cancel = false;
        Sink.PresentationBeforeSave(pres, ref cancel);
        if (cancel) return;
        pres.FullName = path;
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            File.WriteAllText(path, "slajdy: " + string.Join(",", pres.Slides.Select(s => s.SlideID)));
        pres.Saved = -1;
    }

    private void Quit()
    {
        Array custom = Array.Empty<object>();
        _addin.OnBeginShutdown(ref custom);
        _addin.OnDisconnection(0, ref custom);
        Application.Exit();
    }
}

/// <summary>The add-in instance object PowerPoint passes to OnConnection.</summary>
public sealed class AddInObject
{
    public object? Object { get; set; }
}

public sealed class PowerPointApplication : IConnectionPointContainer
{
    /// <summary>
    /// The version is fixed at "16.0" here, whereas PowerPoint reports the version that is actually
    /// installed.
    /// </summary>
    public string Version => "16.0";
    public string Build => "0";
    public Collection<Presentation> Presentations { get; } = new();
    public Collection<SlideShowWindow> SlideShowWindows { get; } = new();
    public ConnectionPoint Point { get; }

    public PowerPointApplication() => Point = new ConnectionPoint(this);

    /// <summary>
    /// EnumConnectionPoints throws in this stub, whereas a real connection point container hands
    /// back an enumerator over its points.
    /// </summary>
    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();

    /// <summary>
    /// Every interface ID gets the same point in this stub, unlike COM, where an unknown ID fails
    /// with CONNECT_E_NOCONNECTION and gives no point.
    /// </summary>
    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) => ppCP = Point;
}

/// <summary>The application's event connection point: keeps the one advised sink.</summary>
public sealed class ConnectionPoint : IConnectionPoint
{
    private readonly PowerPointApplication _app;
    public object? Sink { get; private set; }

    public ConnectionPoint(PowerPointApplication app) => _app = app;

    /// <summary>
    /// A second Advise replaces the earlier sink and the cookie is always 1, whereas a real
    /// connection point keeps every advised sink under its own cookie.
    /// </summary>
    public void Advise(object pUnkSink, out int pdwCookie)
    {
        Sink = pUnkSink;
        pdwCookie = 1;
    }

    /// <summary>
    /// The cookie is ignored and the single sink is dropped, unlike COM, which removes only the
    /// connection with that cookie.
    /// </summary>
    public void Unadvise(int dwCookie) => Sink = null;
    public void GetConnectionInterface(out Guid pIID) => pIID = new Guid("914934C2-5A91-11CF-8700-00AA0060263B");
    public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => ppCPC = _app;
    /// <summary>
    /// EnumConnections throws in this stub instead of listing the current connections.
    /// </summary>
    public void EnumConnections(out IEnumConnections ppEnum) => throw new NotImplementedException();
}

public sealed class Collection<T> : IEnumerable
{
    public List<T> Items { get; } = new();
    public int Count => Items.Count;
    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public sealed class Presentation
{
    public Presentation(string fullName) => FullName = fullName;
    public string FullName { get; set; }
    /// <summary>MsoTriState: -1 true, 0 false.</summary>
    public int Saved { get; set; }
    /// <summary>
    /// ReadOnly is never set by the host and stays 0 (false), so every presentation looks writable.
    /// </summary>
    public int ReadOnly { get; set; }
    public List<Slide> Slides { get; } = new();
}

public sealed class Slide
{
    public Slide(int id) => SlideID = id;
    public int SlideID { get; }
}

public sealed class SlideShowWindow
{
    public SlideShowWindow(Presentation presentation)
    {
        Presentation = presentation;
        View = new SlideShowView();
    }

    public Presentation Presentation { get; }
    public SlideShowView View { get; }
}

public sealed class SlideShowView
{
    internal int Position { get; set; } = 1;
    public int CurrentShowPosition => Position;
    public ShownSlide Slide => new(Position);
}

/// <summary>The slide a show is on, as its index in the presentation.</summary>
public sealed class ShownSlide
{
    public ShownSlide(int index) => SlideIndex = index;
    public int SlideIndex { get; }
}
