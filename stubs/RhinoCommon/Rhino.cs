// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: the application and its documents,
// written only from the members JaldaTec calls. Output goes to standard output, prompts read standard input.
using System.Runtime.ExceptionServices;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public static class RhinoApp
{
    /// <summary>Version of the Rhino this stand-in plays (the version of this assembly, 8.x).</summary>
    public static Version Version => typeof(RhinoApp).Assembly.GetName().Version ?? new Version(8, 0);

    public static void WriteLine(string message) => Console.Out.WriteLine(message);

    /// <summary>There is no main window here.</summary>
    public static IntPtr MainWindowHandle() => IntPtr.Zero;

    /// <summary>There is no UI thread here: the delegate runs at once on the calling thread.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
        try { method.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
    }

    /// <summary>
    /// Runs a script the way Rhino's command line reads it: each word is a command name
    /// (leading <c>!</c> dropped; <c>_</c> = English name; <c>-</c> = scripted) or an alias whose macro
    /// is expanded in place; the words after a command answer its prompts first. False when a name is unknown.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
        var outer = CommandLine.Swap(new LinkedList<string>(CommandLine.Tokenize(script ?? "")));
        try
        {
            var expansions = 0;
            while (CommandLine.TryTake(out var word))
            {
                var name = word.TrimStart('!', ' ');
                bool scripted = false, english = false;
                while (name.Length > 0 && (name[0] == '_' || name[0] == '-'))
                {
                    if (name[0] == '-') scripted = true; else english = true;
                    name = name.Substring(1);
                }
                if (name.Length == 0) continue;
                if (echo) WriteLine("Command: " + word);
                var command = Command.Find(name, english);
                if (command is null)
                {
                    var macro = CommandAliasList.GetMacro(name);
                    if (macro is not null && ++expansions <= 64) { CommandLine.PushFront(CommandLine.Tokenize(macro)); continue; }
                    WriteLine("Unknown command: " + name);
                    return false;
                }
                command.Run(RhinoDoc.ActiveDoc ?? RhinoDoc.Create(null), scripted ? RunMode.Scripted : RunMode.Interactive);
            }
            return true;
        }
        finally { CommandLine.Swap(outer); }
    }
}

/// <summary>Words of the running script not yet used: prompts take them before reading standard input.</summary>
internal static class CommandLine
{
    [ThreadStatic] private static LinkedList<string>? _pending;

    internal static LinkedList<string> Swap(LinkedList<string>? next) { var old = _pending; _pending = next; return old!; }

    internal static bool TryTake(out string word)
    {
        word = "";
        if (_pending is null || _pending.Count == 0) return false;
        word = _pending.First!.Value;
        _pending.RemoveFirst();
        return true;
    }

    internal static void PushFront(List<string> words)
    {
        _pending ??= new LinkedList<string>();
        for (var i = words.Count - 1; i >= 0; i--) _pending.AddFirst(words[i]);
    }

    /// <summary>Splits on white space; double quotes keep spaces inside one word.</summary>
    internal static List<string> Tokenize(string script)
    {
        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (var c in script)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (!quoted && char.IsWhiteSpace(c))
            {
                if (any) words.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else { current.Append(c); any = true; }
        }
        if (any) words.Add(current.ToString());
        return words;
    }
}

/// <summary>An in-memory model: objects, views and the path it was created with.</summary>
public sealed class RhinoDoc
{
    private RhinoDoc(string? path)
    {
        Path = path;
        Objects = new ObjectTable(this);
        Views = new ViewTable();
    }

    public static RhinoDoc? ActiveDoc { get; set; }

    public static event EventHandler<RhinoObjectSelectionEventArgs>? SelectObjects;
    public static event EventHandler<RhinoObjectSelectionEventArgs>? DeselectObjects;
    /// <summary>Nothing here deselects everything at once, so this never fires.</summary>
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs>? DeselectAllObjects { add { } remove { } }
    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<DocumentEventArgs>? NewDocument;

    /// <summary>
    /// Creates an empty document and makes it the active one (raises <see cref="NewDocument"/>;
    /// with a path also <see cref="EndOpenDocument"/>, as if opened from it). Nothing is read from the path.
    /// </summary>
    public static RhinoDoc Create(string? path)
    {
        var doc = new RhinoDoc(path);
        ActiveDoc = doc;
        NewDocument?.Invoke(null, new DocumentEventArgs(doc));
        if (path is not null) EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, path));
        return doc;
    }

    /// <summary>Full path of the document's file; null while untitled.</summary>
    public string? Path { get; }
    public ObjectTable Objects { get; }
    public ViewTable Views { get; }

    internal void OnSelectionChanged(RhinoObject[] objects, bool selected) =>
        (selected ? SelectObjects : DeselectObjects)?.Invoke(null, new RhinoObjectSelectionEventArgs());
}

public class DocumentEventArgs(RhinoDoc document) : EventArgs
{
    public RhinoDoc Document { get; } = document;
}

public sealed class DocumentOpenEventArgs(RhinoDoc document, string fileName) : DocumentEventArgs(document)
{
    public string FileName { get; } = fileName;
}
