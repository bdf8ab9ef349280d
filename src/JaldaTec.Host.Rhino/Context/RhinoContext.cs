/*
 * Gives modules a view of the Rhino host: the platform name, plug-in instance, active document and
 * its scope, and a service lookup. The constructor builds a service hub and a payload store under
 * LocalApplicationData/JaldaTec/payloads. If building the store throws, the store stays null and
 * GetService returns null for IModulePayload. GetService answers four service types and returns
 * null for any other. Dispose clears the hub and the store, so later lookups for them return null.
 */
using System;
using System.IO;
using JaldaTec.Contracts;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino;

public sealed class RhinoContext : IModuleContext, IDocumentEnvironmentContext
{
    private RhinoServiceHub? _hub;
    private PayloadStore? _payload;

    public RhinoContext()
    {
        _hub = new RhinoServiceHub();
        try
        {
            _payload = new PayloadStore(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JaldaTec", "payloads"),
                JaldaTecConfig.ServerUrl,
                null);
        }
        catch
        {
            _payload = null;
        }
    }

    public string Platform => "Rhino";
    public object? Application => JaldaTecPlugIn.Instance;
    public object? ActiveModel => global::Rhino.RhinoDoc.ActiveDoc;
    public IServiceProvider? Services => this;
    public ModuleDocumentScope ActiveDocument
    {
        get
        {
            try
            {
                var doc = global::Rhino.RhinoDoc.ActiveDoc;
                if (doc == null) return ModuleDocumentScope.None;
                // A null ActiveView fails the pattern test and so reads as Model, not None.
                return doc.Views.ActiveView is global::Rhino.Display.RhinoPageView
                    ? ModuleDocumentScope.Layout
                    : ModuleDocumentScope.Model;
            }
            catch
            {
                return ModuleDocumentScope.None;
            }
        }
    }

    public object? GetService(Type serviceType)
    {
        if (serviceType == typeof(IDocumentEnvironmentContext))
        {
            return this;
        }
        if (serviceType == typeof(IModuleServiceHub)) return _hub;
        if (serviceType == typeof(IModulePayload)) return _payload;
        if (serviceType == typeof(IModuleObjectData)) return ModuleObjectData.Instance;
        return null;
    }

    public void Dispose()
    {
        _hub = null;
        _payload = null;
    }
}
