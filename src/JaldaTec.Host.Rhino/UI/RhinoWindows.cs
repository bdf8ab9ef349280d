/*
 * Extension helpers for WPF windows shown inside Rhino. One parents a window to Rhino's main
 * window through its native handle, and the other restores a minimized window and activates it.
 * Both ignore a null window and swallow exceptions.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Rhino;
using JaldaTec.Loader;

namespace JaldaTec.Host.Rhino;

internal static class RhinoWindows
{
    public static void SetRhinoOwner(this Window? window)
    {
        if (window is null)
        {
            return;
        }

        try
        {
            IntPtr handle = RhinoApp.MainWindowHandle();
            // A zero handle leaves the window without an owner.
            if (handle != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = handle;
            }
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn("Không gắn được cửa sổ vào Rhino: " + ex.Message);
        }
    }

    public static void BringToFront(this Window? window)
    {
        if (window is null)
        {
            return;
        }

        try
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
        catch { }
    }
}
