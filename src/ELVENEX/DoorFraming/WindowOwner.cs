/*
 * Lets a WinForms dialog take Revit's main window, known only by its handle, as its owner.
 */
using System;
using System.Windows.Forms;

namespace ELVENEX.DoorFraming;

public sealed class WindowOwner(IntPtr handle) : IWin32Window
{
    public IntPtr Handle => handle;
}
