using System;
using System.Windows.Forms;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Wraps Revit's main window handle so WinForms dialogs can be shown owned by Revit.
    /// </summary>
    public class RevitWindowHandle : IWin32Window
    {
        public RevitWindowHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
