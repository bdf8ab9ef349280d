// Plain stand-in for Rhino's API (RhinoCommon), not Rhino: panels are only recorded
// (registration and which are open); no control is ever created.
using System.Runtime.InteropServices;
using Rhino.PlugIns;
using Rhino.UI.Controls;

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<Guid, RegisteredPanel> Registered = new();
        private static readonly HashSet<Guid> Open = new();

        /// <summary>Records a panel; its id is the panel type's [Guid]. The icon is kept as given.</summary>
        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, object? icon)
        {
            ArgumentNullException.ThrowIfNull(panelType);
            var guid = panelType.GetCustomAttributes(typeof(GuidAttribute), false).OfType<GuidAttribute>().FirstOrDefault()
                ?? throw new ArgumentException($"Panel type {panelType.FullName} has no [Guid] attribute.", nameof(panelType));
            var id = new Guid(guid.Value);
            lock (Gate) Registered[id] = new RegisteredPanel(id, plugIn, panelType, caption, icon);
        }

        public static bool IsPanelVisible(Guid panelId) { lock (Gate) return Open.Contains(panelId); }

        /// <summary>Marks a registered panel open; an unknown id does nothing.</summary>
        public static void OpenPanel(Guid panelId) { lock (Gate) if (Registered.ContainsKey(panelId)) Open.Add(panelId); }

        public static void ClosePanel(Guid panelId) { lock (Gate) Open.Remove(panelId); }
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>What <see cref="Panels.RegisterPanel"/> recorded.</summary>
    public sealed record RegisteredPanel(Guid Id, PlugIn PlugIn, Type PanelType, string Caption, object? Icon);
}
