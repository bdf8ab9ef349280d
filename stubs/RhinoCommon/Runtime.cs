// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: the host side that Rhino itself plays,
// used by tests and examples/RhinoHost to load a plug-in and its commands.
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime;

public static class PlugInHost
{
    /// <summary>
    /// Registers the plug-in's commands (they are created with the plug-in), then calls its OnLoad as
    /// Rhino does and returns the result; a failed load is reported, the commands stay.
    /// </summary>
    public static LoadReturnCode LoadPlugIn(PlugIn plugIn, IEnumerable<Command> commands, out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(plugIn);
        foreach (var command in commands ?? Enumerable.Empty<Command>()) Command.Register(command, plugIn);
        errorMessage = "";
        LoadReturnCode result;
        // Rhino reports a plug-in whose OnLoad throws as a failed load.
        try { result = plugIn.CallOnLoad(ref errorMessage); }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            result = LoadReturnCode.ErrorShowDialog;
        }
        return result;
    }

    /// <summary>Calls the plug-in's OnShutdown, as when Rhino closes, and removes its commands.</summary>
    public static void Shutdown(PlugIn plugIn)
    {
        ArgumentNullException.ThrowIfNull(plugIn);
        try { plugIn.CallOnShutdown(); }
        finally { Command.Unregister(plugIn); }
    }
}
