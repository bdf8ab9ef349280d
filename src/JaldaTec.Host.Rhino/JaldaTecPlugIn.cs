using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Loader;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// JaldaTec plug-in: bieu tuong + panel + cac lenh module.
/// </summary>
public sealed class JaldaTecPlugIn : PlugIn
{
    /// <summary>
    /// Set by the constructor. It is valid only after Rhino has created the plug-in.
    /// </summary>
    public static JaldaTecPlugIn Instance { get; private set; } = null!;

    /// <summary>
    /// Bridge handed to other plug-ins through <see cref="GetPlugInObject"/>. Entries are
    /// looked up by string key, so callers need no reference to JaldaTec's types.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Delegate> Bridge = new
        Dictionary<string, Delegate>(StringComparer.Ordinal)
        {
            ["Version"] = new Func<int>(() => 1),
            ["ObjectData.Read"] = new Func<object, string, string?>(
                (attributes, key) => ModuleObjectData.Instance.Read(attributes, key)),
            ["ObjectData.Write"] = new Action<object, string, string>(
                (attributes, key, value) => ModuleObjectData.Instance.Write(attributes, key, value)),
            ["ObjectData.Remove"] = new Action<object, string>(
                (attributes, key) => ModuleObjectData.Instance.Remove(attributes, key))
        };

    public JaldaTecPlugIn()
    {
        Instance = this;
    }

    /// <summary>
    /// Loaded at startup so that RIRun, RILanguage and the module aliases exist before the user
    /// types a command.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    /// <summary>Other plug-ins connect through this object, never by referencing JaldaTec.</summary>
    public override object? GetPlugInObject() => Bridge;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        try
        {
            JaldaTecLog.Info($"Nạp JaldaTec {Version} trên Rhino {RhinoApp.Version}");

            // Kernel remains Rhino-free: the host injects a delegate so timings reach
            // the JaldaTec log without Kernel referencing Rhino.
            Perf.SetSink(JaldaTecLog.Info);
            // Set before the panel is registered so that labels built by Kernel UI pass through
            // HostText.
            UiText.Translate = HostText.L;
            PackageVersionCleanup.Run();
            ContractsCheck.Run();

            // Dev modules are loaded after the panel is registered. Any exception in this block
            // cancels loading and shows the message to the user.
            Panels.RegisterPanel(this, typeof(ModulePanelControl), "JaldaTec", PanelIcon());
            ModuleCommands.LoadDevModules(MarketSession.Context);
            return LoadReturnCode.Success;
        }
        catch (Exception ex)
        {
            JaldaTecLog.Error("Nạp JaldaTec thất bại.", ex);
            errorMessage = HostText.L("Không nạp được JaldaTec: ") + ex.Message;
            return LoadReturnCode.ErrorShowDialog;
        }
    }

    protected override void OnShutdown()
    {
        // Dung cac module truoc, roi moi dong MarketSession.
        try { ModuleLoader.ShutdownAllModules(); }
        catch (Exception ex)
        { JaldaTecLog.Error("Dừng module lúc thoát Rhino lỗi.", ex); }
        // Shutdown errors from the session are swallowed so that closing Rhino goes on.
        try { MarketSession.Shutdown(); } catch { }
    }

    private System.Drawing.Icon? PanelIcon()
    {
        try
        {
            // The icon is expected in Resources next to the plug-in assembly. If it is missing or
            // cannot be read, this returns null instead of failing the load.
            string? dir = Path.GetDirectoryName(typeof(JaldaTecPlugIn).Assembly.Location);
            if (string.IsNullOrEmpty(dir)) return null;
            string icon = Path.Combine(dir, "Resources", "jaldatec.ico");
            return File.Exists(icon) ? new System.Drawing.Icon(icon) : null;
        }
        catch { return null; }
    }
}
