using System;

namespace FentaRel.Services.TypeIcons.NativePreview;

// The native entry points and vtables the preview writer calls, filled by NativeGate once every
// check has passed. An unset entry is IntPtr.Zero.
internal sealed class NativeTable
{
    // The folder Revit.exe was loaded from.
    internal string RevitFolder;
    internal IntPtr InitPath;
    internal IntPtr DestroyPath;
    internal IntPtr ReadPng;
    internal IntPtr RasterWidth;
    internal IntPtr RasterHeight;
    internal IntPtr Acquire;
    internal IntPtr Raster;
    internal IntPtr IsTypePreview;
    internal IntPtr ComponentType;
    internal IntPtr SetComponentType;
    internal IntPtr PreviewIdReference;
    internal IntPtr SetPreviewId;
    internal IntPtr LegendVtable;
    internal IntPtr RasterVtable;

    // A copy whose entries can be changed without touching this table.
    internal NativeTable Copy()
    {
        return (NativeTable)MemberwiseClone();
    }
}
