/*
 * Tests for RhinoServiceHub, which answers selection and model queries from whatever
 * RhinoDoc.ActiveDoc currently is, and for ModuleServices and ModuleObjectData that sit on top of
 * it. Each test relies on RhinoDoc.Create making the new document active. It then adds objects
 * with a chosen type, selection state and curve geometry, and reads the hub's properties. Dispose
 * puts back the document that was active before the test.
 */
using JaldaTec.Contracts;
using JaldaTec.Host.Rhino;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace JaldaTec.Tests;

// RhinoDoc.ActiveDoc is process-wide: every test that sets it is in this collection.
[Collection("Rhino")]
public class RhinoServicesTests : IDisposable
{
    /// <summary>
    /// Captured when the test instance is built, before any test replaces the active document.
    /// </summary>
    private readonly RhinoDoc? _previous = RhinoDoc.ActiveDoc;
    private readonly RhinoServiceHub _hub = new();

    public void Dispose() => RhinoDoc.ActiveDoc = _previous;

    private static void Add(RhinoDoc doc, ObjectType type, bool selected = false, Curve? curve = null)
    {
        // Geometry stays null unless a curve is given, and the object is selected only after it
        // has been added.
        var o = new RhinoObject(type) { Geometry = curve };
        doc.Objects.Add(o);
        o.Select(selected);
    }

    [Fact]
    public void HubReadsTheActiveDocument()
    {
        RhinoDoc.ActiveDoc = null;
        // With no active document every answer is empty: no kinds, false, false and a null path.
        Assert.Equal((ModuleSelectionKind.None, false, false, null), (_hub.Kinds, _hub.HasClosedPlanarCurves, _hub.HasSurfaces, _hub.DocumentPath));
        var doc = RhinoDoc.Create("/models/part.3dm");
        Add(doc, ObjectType.Curve, selected: true);
        Add(doc, ObjectType.Hatch, selected: true);
        Add(doc, ObjectType.Light, selected: true);
        Add(doc, ObjectType.Mesh);
        // Only selected objects count toward Kinds: the unselected mesh adds nothing, and the
        // hatch is reported as Section.
        Assert.Equal(ModuleSelectionKind.Curve | ModuleSelectionKind.Section | ModuleSelectionKind.Light, _hub.Kinds);
        Add(doc, ObjectType.Curve, curve: new Curve(closed: true, planar: false));
        Add(doc, ObjectType.Curve, curve: new Curve(closed: false, planar: true));
        // A curve must be both closed and planar; each of these fails one condition, and none of
        // them is selected.
        Assert.False(_hub.HasClosedPlanarCurves);
        Add(doc, ObjectType.Curve, curve: new Curve(closed: true, planar: true));
        Assert.True(_hub.HasClosedPlanarCurves);
        Assert.Equal("/models/part.3dm", _hub.DocumentPath);
    }

    [Theory]
    [InlineData(ObjectType.Surface, true)]
    [InlineData(ObjectType.Brep, true)]
    [InlineData(ObjectType.Extrusion, true)]
    [InlineData(ObjectType.SubD, true)]
    [InlineData(ObjectType.Mesh, false)]
    public void SurfacesAreSurfaceLikeObjects(ObjectType type, bool surface)
    {
        // A fresh document for each row means only this one object decides the answer, and it
        // counts without being selected.
        Add(RhinoDoc.Create(null), type);
        Assert.Equal(surface, _hub.HasSurfaces);
    }

    [Fact]
    public void ModuleServicesAskTheContextsHub()
    {
        Add(RhinoDoc.Create("/models/a.3dm"), ObjectType.Brep, selected: true);
        var context = new TestModuleContext();
        var (selection, model) = (ModuleServices.Selection(context), ModuleServices.Model(context));
        // Without a hub in the context's ServiceTable, ModuleServices gives empty answers even
        // though a selected Brep exists.
        Assert.Equal((ModuleSelectionKind.None, false, false, null), (selection.Kinds, model.HasClosedPlanarCurves, model.HasSurfaces, model.DocumentPath));
        context.ServiceTable[typeof(IModuleServiceHub)] = _hub;
        // Once the hub is registered under IModuleServiceHub, the same calls report that Brep and
        // the document path.
        Assert.Equal((ModuleSelectionKind.Brep, "/models/a.3dm"), (ModuleServices.Selection(context).Kinds, ModuleServices.Model(context).DocumentPath));
    }

    [Fact]
    public void ObjectDataIsUserStrings()
    {
        var attributes = new RhinoObject(ObjectType.Brep).Attributes;
        var data = ModuleObjectData.Instance;
        data.Write(attributes, "part", "P-01");
        // The value is kept as a user string on the attributes, so GetUserString sees it too.
        Assert.Equal(("P-01", "P-01"), (data.Read(attributes, "part"), attributes.GetUserString("part")));
        data.Remove(attributes, "part");
        Assert.Null(data.Read(attributes, "part"));
        // Passing anything other than attributes gives null rather than an exception.
        Assert.Null(data.Read("not attributes", "part"));
    }
}
