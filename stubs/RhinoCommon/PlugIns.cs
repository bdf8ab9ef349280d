// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: the plug-in base class.
namespace Rhino.PlugIns;

public enum PlugInLoadTime { WhenNeeded = 0, AtStartup = 1 }

public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1 }

/// <summary>Base of a plug-in; <see cref="Runtime.PlugInHost"/> loads and shuts it down.</summary>
public abstract class PlugIn
{
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    /// <summary>Version of the plug-in's assembly.</summary>
    public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "";

    public virtual object? GetPlugInObject() => null;

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown() { }

    internal LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);

    internal void CallOnShutdown() => OnShutdown();
}
