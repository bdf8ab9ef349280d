// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: commands, their registry and results.
using Rhino.PlugIns;

namespace Rhino.Commands;

public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

public enum RunMode { Interactive = 0, Scripted = 1 }

/// <summary>A command a plug-in adds; <see cref="Runtime.PlugInHost.LoadPlugIn"/> registers it.</summary>
public abstract class Command
{
    private static readonly object Gate = new();
    private static readonly List<Command> Registered = new();

    /// <summary>Raised after each command run by <see cref="RhinoApp.RunScript"/>.</summary>
    public static event EventHandler<CommandEventArgs>? EndCommand;

    public abstract string EnglishName { get; }
    public virtual string LocalName => EnglishName;
    /// <summary>The command class's [Guid], as Rhino takes it.</summary>
    public virtual Guid Id => GetType().GUID;
    public PlugIn? PlugIn { get; internal set; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>Id of the registered command with that English (or local) name; Guid.Empty when none.</summary>
    public static Guid LookupCommandId(string name, bool searchForEnglishName) =>
        Find(name, searchForEnglishName)?.Id ?? Guid.Empty;

    internal static Command? Find(string name, bool english)
    {
        lock (Gate)
            return Registered.FirstOrDefault(c => string.Equals(english ? c.EnglishName : c.LocalName, name, StringComparison.OrdinalIgnoreCase))
                ?? (english ? null : Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Adds the command; one registered earlier under the same English name gives way.</summary>
    internal static void Register(Command command, PlugIn plugIn)
    {
        command.PlugIn = plugIn;
        lock (Gate)
        {
            Registered.RemoveAll(c => string.Equals(c.EnglishName, command.EnglishName, StringComparison.OrdinalIgnoreCase));
            Registered.Add(command);
        }
    }

    internal static void Unregister(PlugIn plugIn)
    {
        lock (Gate) Registered.RemoveAll(c => ReferenceEquals(c.PlugIn, plugIn));
    }

    /// <summary>Runs the command as Rhino does: an exception is reported and counts as failure; then EndCommand.</summary>
    internal Result Run(RhinoDoc doc, RunMode mode)
    {
        Result result;
        try { result = RunCommand(doc, mode); }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Unhandled exception in command {EnglishName}: {ex}");
            result = Result.Failure;
        }
        EndCommand?.Invoke(null, new CommandEventArgs(result));
        return result;
    }
}

public sealed class CommandEventArgs(Result result) : EventArgs
{
    public Result CommandResult { get; } = result;
}
