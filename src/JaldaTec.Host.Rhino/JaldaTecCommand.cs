/*
 * Registers a Rhino command named JaldaTec that toggles the JaldaTec panel, closing it when it is
 * visible and opening it otherwise.
 */
using System;
using JaldaTec.Loader;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace JaldaTec.Host.Rhino
{
    /// <summary>
    /// Mở / đóng bảng JaldaTec.
    /// </summary>
    public sealed class JaldaTecCommand : Command
    {
        public override string EnglishName => "JaldaTec";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // The panel is identified by the GUID of the ModulePanelControl type.
                var id = typeof(ModulePanelControl).GUID;
                if (Panels.IsPanelVisible(id))
                    Panels.ClosePanel(id);
                else
                    Panels.OpenPanel(id);

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Errors are logged and echoed to the Rhino command line, and Failure is returned
                // instead of the exception being rethrown.
                JaldaTecLog.Error("Không mở được bảng JaldaTec.", ex);
                RhinoApp.WriteLine(HostText.L("JaldaTec: không mở được bảng — ") + ex.Message);
                return Result.Failure;
            }
        }
    }
}
