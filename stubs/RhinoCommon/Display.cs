// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: views hold no display, only their kind.
namespace Rhino.Display;

/// <summary>A model view.</summary>
public class RhinoView
{
}

/// <summary>A layout (page) view.</summary>
public class RhinoPageView : RhinoView
{
}
