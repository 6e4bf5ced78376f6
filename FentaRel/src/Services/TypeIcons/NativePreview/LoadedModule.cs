using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.TypeIcons.NativePreview;

// A module loaded in this process, with the PE header fields that identify its build and the
// sections of its image.
internal sealed class LoadedModule
{
    internal LoadedModule(string name, string path, string fileVersion, long baseAddress,
        uint timeDateStamp, uint sizeOfImage, IList<LoadedSection> sections)
    {
        Name = name;
        Path = path;
        FileVersion = fileVersion;
        BaseAddress = baseAddress;
        TimeDateStamp = timeDateStamp;
        SizeOfImage = sizeOfImage;
        Sections = sections ?? new List<LoadedSection>();
    }

    internal string Name { get; }
    internal string Path { get; }
    // Null when the file carries no version resource.
    internal string FileVersion { get; }
    internal long BaseAddress { get; }
    internal uint TimeDateStamp { get; }
    internal uint SizeOfImage { get; }
    internal IList<LoadedSection> Sections { get; }

    // The identity text that goes into the gate key.
    internal string Describe()
    {
        return Name + " " + FileVersion + " " + TimeDateStamp.ToString("X8") + " " + SizeOfImage.ToString("X8");
    }

    // The section holding all of [address, address + length), or null.
    internal LoadedSection SectionOf(long address, int length)
    {
        return Sections.FirstOrDefault(delegate(LoadedSection s) { return s.Contains(address, length); });
    }
}

// One section of a loaded image, at its address in this process.
internal sealed class LoadedSection
{
    internal LoadedSection(string name, long start, long size, bool executable, bool writable)
    {
        Name = name;
        Start = start;
        Size = size;
        Executable = executable;
        Writable = writable;
    }

    internal string Name { get; }
    internal long Start { get; }
    internal long Size { get; }
    internal bool Executable { get; }
    internal bool Writable { get; }

    internal bool Contains(long address, int length)
    {
        return length > 0 && address >= Start && address + length <= Start + Size;
    }
}
