/*
 * Locates modules loaded in the current process and parses their PE headers straight from memory
 * into LoadedModule records with their sections. It then resolves exports by name or by ordinal
 * from the export directory. Every read goes through SafeRead over ReadProcessMemory, and
 * ReadInt32 and ReadInt16 turn a failed read into a NativeContractViolation. FindModule catches
 * that violation and returns null, while Export and ExportByOrdinal let it reach their caller. The
 * preview wrappers each take a NativeTable, raise the shared CallCount and then throw through
 * Refuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace FentaRel.Services.TypeIcons.NativePreview;

// Reads what the gate checks from the modules loaded in this process (PE headers, sections and
// exports, read in place) and makes the calls into Revit's native preview functions. The calling
// contract of those functions (argument layout and string handling) is not part of this build, so
// every such call refuses with a contract violation; the gate then turns the preview off.
internal static class NativeCalls
{
    // Native calls attempted in this process; reset by NativeGate.Reset.
    internal static long CallCount;

    // The loaded module with this file name, or the process executable for null. Null when none
    // is loaded or its headers cannot be read.
    internal static LoadedModule FindModule(string name)
    {
        try
        {
            // Describe runs inside the using block, so it reads the ProcessModule before the
            // Process is disposed.
            using (Process process = Process.GetCurrentProcess())
            {
                ProcessModule found = null;
                if (name == null)
                {
                    found = process.MainModule;
                }
                else
                {
                    // Matches the module's file name without its path, ignoring case, and stops at
                    // the first module that matches.
                    foreach (ProcessModule m in process.Modules)
                    {
                        if (string.Equals(m.ModuleName, name, StringComparison.OrdinalIgnoreCase))
                        {
                            found = m;
                            break;
                        }
                    }
                }
                return found == null ? null : Describe(found);
            }
        }
        catch
        {
            // Covers failures while listing modules as well as the NativeContractViolation that
            // Describe's header reads throw for unreadable memory.
            return null;
        }
    }

    /// <summary>
    /// Reads the image where it is loaded: the dword at 0x3C of the DOS header gives the offset of
    /// the PE signature, the file header starts 4 bytes after it and the optional header 24 bytes
    /// after it.
    /// </summary>
    private static LoadedModule Describe(ProcessModule m)
    {
        long image = m.BaseAddress.ToInt64();
        int header = ReadInt32(image + 0x3C);
        long pe = image + header;
        // 0x00004550 is the "PE\0\0" signature read little-endian; any other value means the base
        // holds no PE image, so the module is not described.
        if (ReadInt32(pe) != 0x00004550)
        {
            return null;
        }
        // File header fields sit at fixed offsets: NumberOfSections at +6, TimeDateStamp at +8 and
        // SizeOfOptionalHeader at +20. SizeOfImage lies 56 bytes into the optional header for both
        // PE32 and PE32+.
        uint stamp = (uint)ReadInt32(pe + 8);
        int sectionCount = ReadInt16(pe + 6);
        int optionalSize = ReadInt16(pe + 20);
        long optional = pe + 24;
        uint sizeOfImage = (uint)ReadInt32(optional + 56);
        List<LoadedSection> sections = new List<LoadedSection>();
        // The section table starts right after the optional header, whose length comes from the
        // file header. Each entry is 40 bytes, so section 2 starts at table + 80.
        long table = optional + optionalSize;
        for (int i = 0; i < sectionCount; i++)
        {
            long entry = table + i * 40;
            // An unreadable name becomes eight zero bytes and so an empty section name; shorter
            // names are padded with NULs, which the TrimEnd strips.
            byte[] raw = SafeRead(entry, 8) ?? new byte[8];
            string sectionName = Encoding.ASCII.GetString(raw).TrimEnd('\0');
            uint virtualSize = (uint)ReadInt32(entry + 8);
            // VirtualAddress is an RVA, so the section's Start is the image base plus this value,
            // and VirtualSize gives its size in memory.
            uint rva = (uint)ReadInt32(entry + 12);
            uint flags = (uint)ReadInt32(entry + 36);
            // IMAGE_SCN_MEM_EXECUTE and IMAGE_SCN_MEM_WRITE.
            sections.Add(new LoadedSection(sectionName, image + rva, virtualSize,
                (flags & 0x20000000) != 0, (flags & 0x80000000) != 0));
        }
        string version = null;
        // Failing to read the version resource leaves the version null instead of dropping the
        // module.
        try { version = m.FileVersionInfo.FileVersion; } catch { }
        return new LoadedModule(m.ModuleName, m.FileName, version, image, stamp, sizeOfImage, sections);
    }

    // The address of a named export, or zero.
    internal static IntPtr Export(LoadedModule module, string name)
    {
        long directory;
        int count;
        long names;
        long ordinals;
        long functions;
        uint ordinalBase;
        // ExportDirectory reads through ReadInt32, so an unreadable directory throws here instead
        // of returning zero.
        if (module == null || name == null || !ExportDirectory(module, out directory, out count, out names, out ordinals, out functions, out ordinalBase))
        {
            return IntPtr.Zero;
        }
        // Walks the name table in order; count is NumberOfNames, and the ordinal table at the same
        // index gives the slot in the function table.
        for (int i = 0; i < count; i++)
        {
            // The cast to uint keeps an RVA above 0x7FFFFFFF from going negative before it is
            // added to the base.
            long nameAddress = module.BaseAddress + (uint)ReadInt32(names + i * 4);
            // ReadAnsi gives null when both of its reads fail, and null never equals the non-null
            // name, so that entry is skipped.
            if (ReadAnsi(nameAddress, 512) == name)
            {
                // ReadInt16 sign-extends, so the mask restores the unsigned index: a stored 0x8001
                // reads as -32767 and masks back to 32769.
                int index = ReadInt16(ordinals + i * 2) & 0xFFFF;
                return new IntPtr(module.BaseAddress + (uint)ReadInt32(functions + index * 4));
            }
        }
        return IntPtr.Zero;
    }

    // The address of an export by ordinal, or zero.
    internal static IntPtr ExportByOrdinal(LoadedModule module, int ordinal)
    {
        long directory;
        int count;
        long names;
        long ordinals;
        long functions;
        uint ordinalBase;
        if (module == null || !ExportDirectory(module, out directory, out count, out names, out ordinals, out functions, out ordinalBase))
        {
            return IntPtr.Zero;
        }
        // Ordinals are biased by the directory's Base: with Base 1, ordinal 5 gives index 4 and
        // reads the RVA at functions + 16. Because int minus uint yields long, the subtraction
        // cannot wrap.
        long index = ordinal - ordinalBase;
        // NumberOfFunctions, at +20, bounds the function table.
        int functionCount = ReadInt32(directory + 20);
        if (index < 0 || index >= functionCount)
        {
            return IntPtr.Zero;
        }
        uint rva = (uint)ReadInt32(functions + index * 4);
        // A zero RVA marks an unused slot in the function table.
        return rva == 0 ? IntPtr.Zero : new IntPtr(module.BaseAddress + rva);
    }

    /// <summary>
    /// Fills in the directory and table addresses as absolute addresses in this process, and
    /// returns false only when the export data directory entry is empty.
    /// </summary>
    private static bool ExportDirectory(LoadedModule module, out long directory, out int count, out long names,
        out long ordinals, out long functions, out uint ordinalBase)
    {
        directory = 0;
        count = 0;
        names = 0;
        ordinals = 0;
        functions = 0;
        ordinalBase = 0;
        long pe = module.BaseAddress + ReadInt32(module.BaseAddress + 0x3C);
        long optional = pe + 24;
        // PE32+ keeps the data directories at 112, PE32 at 96.
        bool plus = ReadInt16(optional) == 0x20B;
        // The export directory is the first data directory entry, so its RVA is the first dword
        // there.
        uint rva = (uint)ReadInt32(optional + (plus ? 112 : 96));
        if (rva == 0)
        {
            return false;
        }
        directory = module.BaseAddress + rva;
        // Export directory fields: Base at +16, NumberOfNames at +24, and the RVAs of the
        // function, name and name-ordinal tables at +28, +32 and +36.
        ordinalBase = (uint)ReadInt32(directory + 16);
        count = ReadInt32(directory + 24);
        functions = module.BaseAddress + (uint)ReadInt32(directory + 28);
        names = module.BaseAddress + (uint)ReadInt32(directory + 32);
        ordinals = module.BaseAddress + (uint)ReadInt32(directory + 36);
        return true;
    }

    // Bytes at an address of this process, or null when they cannot be read.
    internal static byte[] SafeRead(long address, int length)
    {
        if (address == 0 || length <= 0)
        {
            return null;
        }
        try
        {
            byte[] buffer = new byte[length];
            IntPtr read;
            // GetCurrentProcess returns a pseudo-handle for this process, and reading through
            // ReadProcessMemory reports unmapped or protected pages as a failure instead of
            // faulting.
            if (!ReadProcessMemory(GetCurrentProcess(), new IntPtr(address), buffer, new IntPtr(length), out read)
                || read.ToInt64() != length)
            {
                // A partial read is treated like a failed one, so a returned buffer always holds
                // all length bytes.
                return null;
            }
            return buffer;
        }
        catch
        {
            return null;
        }
    }

    internal static bool SafeReadInt64(long address, out long value)
    {
        byte[] bytes = SafeRead(address, 8);
        // Returns false with value 0 when the eight bytes cannot be read, so a caller can tell a
        // stored zero from a failure.
        value = bytes == null ? 0 : BitConverter.ToInt64(bytes, 0);
        return bytes != null;
    }

    /// <summary>
    /// Unlike SafeRead, this fails by throwing NativeContractViolation with check "read"; that
    /// exception is what carries header read failures out of Describe and ExportDirectory.
    /// </summary>
    private static int ReadInt32(long address)
    {
        byte[] bytes = SafeRead(address, 4);
        if (bytes == null)
        {
            throw new NativeContractViolation("read", "Memory at 0x" + address.ToString("X") + " cannot be read.");
        }
        return BitConverter.ToInt32(bytes, 0);
    }

    private static int ReadInt16(long address)
    {
        byte[] bytes = SafeRead(address, 2);
        if (bytes == null)
        {
            throw new NativeContractViolation("read", "Memory at 0x" + address.ToString("X") + " cannot be read.");
        }
        return BitConverter.ToInt16(bytes, 0);
    }

    private static string ReadAnsi(long address, int max)
    {
        // Falls back to a 64-byte read when the full window fails, since a string near the end of
        // a readable region can leave max bytes unreadable. A name longer than the window that was
        // read is cut off at its end.
        byte[] bytes = SafeRead(address, max) ?? SafeRead(address, 64);
        if (bytes == null)
        {
            return null;
        }
        // With no NUL in the buffer, the whole buffer is decoded.
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
    }

    // ── Calls into Revit's preview functions. ──
    // Each counts as one native call and refuses: the argument layout these entry points take is
    // not part of this build, and a guessed layout would corrupt Revit's memory.

    internal static void SelfTest(NativeTable t)
    {
        Refuse(t, t?.InitPath, "self-test");
    }

    internal static void CheckElement(NativeTable t, IntPtr handle, long elementId, ref long document, string what)
    {
        Refuse(t, t?.PreviewIdReference, "element");
    }

    internal static void CheckLegend(NativeTable t, IntPtr handle, long elementId, ref long document)
    {
        Refuse(t, t?.IsTypePreview, "legend");
    }

    internal static bool IsTypePreview(NativeTable t, IntPtr handle)
    {
        Refuse(t, t?.IsTypePreview, "type-preview");
        return false;
    }

    internal static long ComponentType(NativeTable t, IntPtr handle)
    {
        Refuse(t, t?.ComponentType, "legend-owner");
        return -1;
    }

    internal static void SetComponentType(NativeTable t, IntPtr legend, long typeId)
    {
        Refuse(t, t?.SetComponentType, "legend-owner");
    }

    internal static long PreviewId(NativeTable t, IntPtr handle)
    {
        Refuse(t, t?.PreviewIdReference, "read");
        return -1;
    }

    internal static void SetPreviewId(NativeTable t, IntPtr handle, long previewId)
    {
        Refuse(t, t?.SetPreviewId, "write");
    }

    internal static IntPtr Raster(NativeTable t, IntPtr legend)
    {
        Refuse(t, t?.Raster, "raster");
        return IntPtr.Zero;
    }

    internal static void Acquire(NativeTable t, IntPtr legend, IntPtr image)
    {
        Refuse(t, t?.Acquire, "acquire");
    }

    /// <summary>
    /// Each wrapper names the table entry it is guarded by; MakeString and SelfTest share InitPath,
    /// and PreviewId and CheckElement share PreviewIdReference.
    /// </summary>
    internal static IntPtr MakeString(NativeTable t, string path)
    {
        Refuse(t, t?.InitPath, "string");
        return IntPtr.Zero;
    }

    internal static void DestroyString(NativeTable t, IntPtr text, string path)
    {
        Refuse(t, t?.DestroyPath, "string");
    }

    internal static IntPtr ReadPng(NativeTable t, IntPtr path, int width, int height)
    {
        Refuse(t, t?.ReadPng, "image");
        return IntPtr.Zero;
    }

    /// <summary>
    /// CallCount rises before the check, so refused calls are counted too. Both paths throw: the
    /// first when the table or its entry is missing or zero, the second when the entry is set.
    /// </summary>
    private static void Refuse(NativeTable t, IntPtr? entry, string check)
    {
        CallCount++;
        if (t == null || entry == null || entry.Value == IntPtr.Zero)
        {
            throw new NativeContractViolation(check, "The native table has no entry for the " + check + " call.");
        }
        throw new NativeContractViolation(check, "The calling contract of Revit's native " + check + " function is not part of this build.");
    }

    /// <summary>
    /// The out count of bytes read lets SafeRead compare what arrived against what it asked for.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, [Out] byte[] buffer, IntPtr size, out IntPtr read);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
}
