/*
 * Holds a fixed catalog of native routines and data symbols in three DLLs, each named by its
 * decorated export symbol. Each routine carries one or more accepted code variants, each with a
 * byte length, a SHA-256 digest and a list of byte ranges tagged with the import, export or
 * section they refer to. A second table names two data exports. A third records, per build year,
 * the file version, TimeDateStamp and SizeOfImage of each module. Everything is readonly data
 * built once; nothing here loads a module or reads memory.
 */
namespace FentaRel.Services.TypeIcons.NativePreview
{
    /// <summary>
    /// The readonly fields fix which array each name refers to, not the contents of those arrays.
    /// </summary>
    internal static class NativeContract
    {
        /// <summary>
        /// Integer version kept beside the string ContractVersion; both are const, so each use site
        /// compiles the literal in.
        /// </summary>
        internal const int SequenceVersion = 2;
        /// <summary>
        /// A 64-character lowercase hex string, the same shape as every variant's Sha256 value.
        /// </summary>
        internal const string ContractVersion = "63fd27812c7ea2041b80aea3758c95f37e02ec6c679c77449e799b6c127e6e7f";
        /// <summary>
        /// Plain integer offsets; nothing in this file checks them against the module tables or the
        /// variant data.
        /// </summary>
        internal const int ElementDocumentOffset = 120;
        internal const int ElementIdOffset = 128;
        internal const int PreviewIdOffset = 232;

        /// <summary>
        /// Names are unique across the twelve entries. ReadPng shows how variants relate: its 831-
        /// and 832-byte forms share the first two ranges at 31 and 71, and every later range sits
        /// one byte further on in the longer form, e.g. 111 versus 112 and 799 versus 800. Routines
        /// with no tagged ranges, such as the 4-byte RasterWidth, get an empty array rather than
        /// null.
        /// </summary>
        internal static readonly NativeFunction[] Functions = new NativeFunction[] {
            new NativeFunction("InitPath","Utility.dll","??0AString@@QEAA@PEB_W@Z",new NativeVariant[]{
                new NativeVariant(31,"98b297469260f8087a5c9b0396594d8d5339f6219d8db080583be2d0658e0468",new NativeMask[]{
                    new NativeMask(18,22,"IMP mfc140u.dll!#286")}),
            }),
            new NativeFunction("DestroyPath","Utility.dll","??1AString@@QEAA@XZ",new NativeVariant[]{
                new NativeVariant(7,"40199fb609cb7c02dd1d1201359102f40f14cb34222903453fbf49194a0b5f74",new NativeMask[]{
                    new NativeMask(3,7,"IMP mfc140u.dll!#1033")}),
            }),
            new NativeFunction("ReadPng","Utility.dll","?createSerializedImageFromFile@ARasterImage@@SA?AV?$Owner@VARasterImage@@@@AEBVAString@@W4ImageFileFormat@@@Z",new NativeVariant[]{
                new NativeVariant(831,"afa4f3faa8bbbfc06171ba2cccdb9fd1d90895af7b01bd01a02ee5c201ebd4e7",new NativeMask[]{
                    new NativeMask(31,35,"SEC .data"),new NativeMask(71,75,"EXP ?fileExists@FileUtil@@YA_NAEBVAString@@PEAVfile_status@filesystem@std@@PEA_N@Z"),new NativeMask(111,115,"EXP ?allo@Native@Allor@@SAPEAX_K0PEBX@Z"),new NativeMask(139,143,"SEC .text"),new NativeMask(147,151,"EXP ??0ARasterImage@@QEAA@XZ"),new NativeMask(172,176,"SEC .text"),new NativeMask(184,189,"SEC .data"),new NativeMask(204,208,"SEC .text"),new NativeMask(419,423,"SEC .text"),new NativeMask(435,439,"SEC .text"),new NativeMask(450,454,"SEC .text"),new NativeMask(459,463,"EXP ?destroy@ArrImpl@@SAXPEAPEADP6AX_KPEAX@Z@Z"),new NativeMask(471,475,"SEC .text"),new NativeMask(487,491,"SEC .text"),new NativeMask(579,583,"SEC .text"),new NativeMask(595,599,"SEC .text"),new NativeMask(613,617,"SEC .text"),new NativeMask(626,630,"SEC .text"),new NativeMask(723,727,"EXP ?internalSave@ARasterImage@@AEAA_NW4ImageFileFormat@@AEBVAString@@@Z"),new NativeMask(799,803,"SEC .text")}),
                new NativeVariant(832,"47731d50895ffad0d2fafdadaa6cb901293714801a939c480bbe46cb34d0f2ae",new NativeMask[]{
                    new NativeMask(31,35,"SEC .data"),new NativeMask(71,75,"EXP ?fileExists@FileUtil@@YA_NAEBVAString@@PEAVfile_status@filesystem@std@@PEA_N@Z"),new NativeMask(112,116,"EXP ?allo@Native@Allor@@SAPEAX_K0PEBX@Z"),new NativeMask(140,144,"SEC .text"),new NativeMask(148,152,"EXP ??0ARasterImage@@QEAA@XZ"),new NativeMask(173,177,"SEC .text"),new NativeMask(185,190,"SEC .data"),new NativeMask(205,209,"SEC .text"),new NativeMask(420,424,"SEC .text"),new NativeMask(436,440,"SEC .text"),new NativeMask(451,455,"SEC .text"),new NativeMask(460,464,"EXP ?destroy@ArrImpl@@SAXPEAPEADP6AX_KPEAX@Z@Z"),new NativeMask(472,476,"SEC .text"),new NativeMask(488,492,"SEC .text"),new NativeMask(580,584,"SEC .text"),new NativeMask(596,600,"SEC .text"),new NativeMask(614,618,"SEC .text"),new NativeMask(627,631,"SEC .text"),new NativeMask(724,728,"EXP ?internalSave@ARasterImage@@AEAA_NW4ImageFileFormat@@AEBVAString@@@Z"),new NativeMask(800,804,"SEC .text")}),
            }),
            new NativeFunction("RasterWidth","Utility.dll","?getWidthInPixels@ARasterImage@@QEBAHXZ",new NativeVariant[]{
                new NativeVariant(4,"ef9cb0387790b6d8dd04c53a8d88d9f74cbc72289d3efab4dcc86f7bf84c2850",new NativeMask[]{}),
            }),
            new NativeFunction("RasterHeight","Utility.dll","?getHeightInPixels@ARasterImage@@QEBAHXZ",new NativeVariant[]{
                new NativeVariant(4,"087a4a4a1d3591c4f4697b2aeda95e2b286c2de3930f398f72f4d12404d5c677",new NativeMask[]{}),
            }),
            new NativeFunction("Acquire","LegendComponentDB.dll","?acquirePreviewImage@LegendComponent@@AEAAXAEAV?$Owner@VARasterImage@@@@@Z",new NativeVariant[]{
                new NativeVariant(104,"3af3fd5f0d352f8469a3113effb00cf4e76a6df82b4086be458c611f7003ed61",new NativeMask[]{
                    new NativeMask(18,22,"IMP RevitDB.dll!?preTouchElement@Element@@QEBAXXZ"),new NativeMask(89,93,"SEC .rdata"),new NativeMask(99,103,"SEC .text")}),
                new NativeVariant(119,"7006a1faa8a3841bcc48c05650ed6d23e920c397ef1523b8c80b39f87f030630",new NativeMask[]{
                    new NativeMask(30,34,"IMP RevitDB.dll!?preTouchElement@ADocument@@QEBAXPEBVElement@@@Z"),new NativeMask(104,108,"SEC .rdata"),new NativeMask(114,118,"SEC .text")}),
            }),
            new NativeFunction("Raster","LegendComponentDB.dll","?getPreviewImage@LegendComponent@@QEBAPEBVARasterImage@@XZ",new NativeVariant[]{
                new NativeVariant(8,"900240872b977c3a61414c1e2e15910de59ebe953d340f5a83a2de28f387bf10",new NativeMask[]{}),
            }),
            new NativeFunction("IsTypePreview","LegendComponentDB.dll","?isUsedForTypePreview@LegendComponent@@QEBA_NXZ",new NativeVariant[]{
                new NativeVariant(8,"a951bb2bfb6d14fb9107c5ccd6a2d0dfd25f5e1bc6134f4ea87f247a0ce0c5cc",new NativeMask[]{}),
            }),
            new NativeFunction("ComponentType","LegendComponentDB.dll","?getComponentType@LegendComponent@@QEBA?AVElementId@@XZ",new NativeVariant[]{
                new NativeVariant(14,"ac8c7107feb259442a7de1d6dcd6cd4f21a6a6ed0697e18a1232f3ec34efb4f2",new NativeMask[]{}),
            }),
            new NativeFunction("SetComponentType","LegendComponentDB.dll","?setComponentType@LegendComponent@@QEAAXVElementId@@_N@Z",new NativeVariant[]{
                new NativeVariant(569,"97d1537f10181a6de8a2c57fa07d128413a323e74966d49a9ea3498ea295687a",new NativeMask[]{
                    new NativeMask(27,31,"SEC .data"),new NativeMask(55,59,"SEC .data"),new NativeMask(99,103,"IMP RevitDB.dll!?preTouchElement@ADocument@@QEBAXPEBVElement@@@Z"),new NativeMask(119,123,"IMP RevitDB.dll!?markAtomTouched@Element@@QEAAXW4AtomType@@H@Z"),new NativeMask(154,158,"SEC .text"),new NativeMask(190,194,"SEC .text"),new NativeMask(235,239,"SEC .text"),new NativeMask(266,270,"EXP ?setComponentViewType@LegendComponent@@QEAAXW4LegendViewType@@@Z"),new NativeMask(282,286,"IMP Utility.dll!??0AString@@QEAA@XZ"),new NativeMask(291,295,"IMP Utility.dll!?getDbgWarnDontSuppress@@YAAEBVDbgWarnSuppressKey@@XZ"),new NativeMask(301,305,"SEC .rdata"),new NativeMask(312,316,"IMP Utility.dll!??0AString@@QEAA@PEBD@Z"),new NativeMask(320,324,"SEC .rdata"),new NativeMask(331,335,"IMP Utility.dll!??0AString@@QEAA@PEBD@Z"),new NativeMask(339,343,"SEC .rdata"),new NativeMask(350,354,"IMP Utility.dll!??0AString@@QEAA@PEBD@Z"),new NativeMask(358,362,"SEC .rdata"),new NativeMask(369,373,"IMP Utility.dll!??0AString@@QEAA@PEB_W@Z"),new NativeMask(436,440,"IMP Utility.dll!?dbgWarn@@YAXHAEBVAString@@000W4DbgWarnSeverity@@VDbgWarnSuppressKey@@H_N0@Z"),new NativeMask(448,452,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(460,464,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(472,476,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(484,488,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(496,500,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(512,516,"SEC .text"),new NativeMask(523,527,"IMP Utility.dll!?destroy@ArrImpl@@SAXPEAPEADP6AX_KPEAX@Z@Z"),new NativeMask(539,543,"SEC .text")}),
                new NativeVariant(601,"6e7284a8a530f2e1677e3f5126f84c95196700393be19d2b978ad285e1afed5a",new NativeMask[]{
                    new NativeMask(26,30,"SEC .data"),new NativeMask(54,58,"SEC .data"),new NativeMask(86,90,"IMP RevitDB.dll!?preTouchElement@Element@@QEBAXXZ"),new NativeMask(106,110,"IMP RevitDB.dll!?markAtomTouched@Element@@QEBAXW4AtomType@@H@Z"),new NativeMask(141,145,"SEC .text"),new NativeMask(177,181,"SEC .text"),new NativeMask(229,233,"SEC .text"),new NativeMask(273,277,"IMP RevitDB.dll!?preTouchElement@Element@@QEBAXXZ"),new NativeMask(293,297,"IMP RevitDB.dll!?markAtomTouched@Element@@QEBAXW4AtomType@@H@Z"),new NativeMask(315,319,"IMP Utility.dll!??0AString@@QEAA@XZ"),new NativeMask(324,328,"IMP Utility.dll!?getDbgWarnDontSuppress@@YAAEBVDbgWarnSuppressKey@@XZ"),new NativeMask(334,338,"SEC .rdata"),new NativeMask(345,349,"IMP Utility.dll!??0AString@@QEAA@PEBD@Z"),new NativeMask(353,357,"SEC .rdata"),new NativeMask(364,368,"IMP Utility.dll!??0AString@@QEAA@PEBD@Z"),new NativeMask(372,376,"SEC .rdata"),new NativeMask(383,387,"IMP Utility.dll!??0AString@@QEAA@PEBD@Z"),new NativeMask(391,395,"SEC .rdata"),new NativeMask(402,406,"IMP Utility.dll!??0AString@@QEAA@PEB_W@Z"),new NativeMask(469,473,"IMP Utility.dll!?dbgWarn@@YAXHAEBVAString@@000W4DbgWarnSeverity@@VDbgWarnSuppressKey@@H_N0@Z"),new NativeMask(481,485,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(493,497,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(505,509,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(517,521,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(529,533,"IMP Utility.dll!??1AString@@QEAA@XZ"),new NativeMask(545,549,"SEC .text"),new NativeMask(556,560,"IMP Utility.dll!?destroy@ArrImpl@@SAXPEAPEADP6AX_KPEAX@Z@Z"),new NativeMask(572,576,"SEC .text")}),
            }),
            new NativeFunction("PreviewIdReference","RevitDB.dll","?getPreviewElemId@ElementType@@QEBAAEBVElementId@@XZ",new NativeVariant[]{
                new NativeVariant(8,"5775079cd746f310e8b976f87ffd0c54a92bb8a2b7f169830e3900abaf2e3558",new NativeMask[]{}),
            }),
            new NativeFunction("SetPreviewId","RevitDB.dll","?setPreviewElemId@ElementType@@QEAAXVElementId@@@Z",new NativeVariant[]{
                new NativeVariant(60,"8315e3fb25a32749328a6b77717aa6c7e84eacf96a1cbd34bb238ce8f8167530",new NativeMask[]{
                    new NativeMask(38,42,"EXP ?preTouchElement@ADocument@@QEBAXPEBVElement@@@Z")}),
            }),
        };

        /// <summary>
        /// Data entries carry no length, digest or ranges. Both symbols begin with "??_7", the MSVC
        /// decoration prefix for a virtual function table.
        /// </summary>
        internal static readonly NativeData[] Data = new NativeData[] {
            new NativeData("LegendVtable","LegendComponentDB.dll","??_7LegendComponent@@6BAObject@@@"),
            new NativeData("RasterVtable","Utility.dll","??_7ARasterImage@@6B@"),
        };
        /// <summary>
        /// Each module in a build repeats that build's version string as its FileVersion. The three
        /// module names are exactly the DLLs referenced by Functions and Data.
        /// </summary>
        internal static readonly ProvenBuild[] Proven = new ProvenBuild[] {
            new ProvenBuild(2026,"26.5.10.38",new ProvenModule[]{
                new ProvenModule("Utility.dll","26.5.10.38",1792092728,27308032),
                new ProvenModule("LegendComponentDB.dll","26.5.10.38",1792093395,462848),
                new ProvenModule("RevitDB.dll","26.5.10.38",1792093087,48517120)}),
            new ProvenBuild(2025,"25.5.10.17",new ProvenModule[]{
                new ProvenModule("Utility.dll","25.5.10.17",1792438213,26935296),
                new ProvenModule("LegendComponentDB.dll","25.5.10.17",1792438951,454656),
                new ProvenModule("RevitDB.dll","25.5.10.17",1792438622,46710784)}),
        };
    }

    /// <summary>
    /// Describes one native routine: a short Name, the DLL that exports it, its decorated Export
    /// symbol and the code variants accepted for it.
    /// </summary>
    internal sealed class NativeFunction
    {
        /// <summary>
        /// Stored as given with no null check; a null Export makes Method throw
        /// NullReferenceException.
        /// </summary>
        internal readonly string Name,Dll,Export;
        /// <summary>
        /// Holds the accepted code forms in declaration order, and no two of one routine's variants
        /// here share a Length.
        /// </summary>
        internal readonly NativeVariant[] Variants;
        internal NativeFunction(string name,string dll,string export,NativeVariant[] variants)
        { Name=name;Dll=dll;Export=export;Variants=variants; }
        /// <summary>
        /// Derives a short readable name from the MSVC-decorated Export without a full demangler,
        /// keeping only the first '@'-separated token.
        /// </summary>
        internal string Method
        {
            get
            {
                // "??0" marks a constructor: "??0AString@@QEAA@PEB_W@Z" loses three characters to
                // become "AString@@QEAA@PEB_W@Z", and its first token gives "AString".
                if(Export.StartsWith("??0",System.StringComparison.Ordinal)) return Export.Substring(3).Split('@')[0];
                // "??1" marks a destructor, so the same class token gets a "~" prefix, giving
                // "~AString" for DestroyPath.
                if(Export.StartsWith("??1",System.StringComparison.Ordinal)) return "~"+Export.Substring(3).Split('@')[0];
                // Ordinary symbols look like "?name@Class@@...", so trimming every leading '?' and
                // taking the first token turns the RasterWidth export into "getWidthInPixels".
                // Other "??" prefixes also land here: "??_7LegendComponent@@..." would come out as
                // "_7LegendComponent".
                return Export.TrimStart('?').Split('@')[0];
            }
        }
    }
    /// <summary>
    /// One accepted form of a routine's code: its byte count, its digest and the tagged ranges
    /// inside it.
    /// </summary>
    internal sealed class NativeVariant
    {
        /// <summary>
        /// Variants of one routine differ in Length, e.g. 104 or 119 bytes for Acquire and 569 or
        /// 601 for SetComponentType.
        /// </summary>
        internal readonly int Length;
        /// <summary>
        /// 64 lowercase hex characters, the text form of a 32-byte SHA-256 value.
        /// </summary>
        internal readonly string Sha256;
        /// <summary>
        /// Never null in the tables; an empty array stands for no tagged ranges.
        /// </summary>
        internal readonly NativeMask[] Masks;
        internal NativeVariant(int length,string sha256,NativeMask[] masks)
        { Length=length;Sha256=sha256;Masks=masks; }
    }
    /// <summary>
    /// A tagged byte range inside one variant, paired with the symbol or section it names.
    /// </summary>
    internal sealed class NativeMask
    {
        /// <summary>
        /// In the tables, ranges are listed in ascending Offset and none runs past its variant's
        /// Length; DestroyPath's 3..7 ends exactly at Length 7. End minus Offset is 4 everywhere
        /// except ReadPng's 184..189 and 185..190, which span 5.
        /// </summary>
        internal readonly int Offset,End;
        /// <summary>
        /// Text starts with "IMP" plus module!symbol, "EXP" plus a symbol, or "SEC" plus a section
        /// name such as ".text", ".data" or ".rdata".
        /// </summary>
        internal readonly string Target;
        internal NativeMask(int offset,int end,string target)
        { Offset=offset;End=end;Target=target; }
    }
    /// <summary>
    /// A named data symbol with the same Name, Dll and Export triple as NativeFunction, but with no
    /// variants and no Method helper.
    /// </summary>
    internal sealed class NativeData
    {
        internal readonly string Name,Dll,Export;
        internal NativeData(string name,string dll,string export)
        { Name=name;Dll=dll;Export=export; }
    }
    /// <summary>
    /// One module's identifying values as recorded for a build.
    /// </summary>
    internal sealed class ProvenModule
    {
        internal readonly string Name,FileVersion;
        /// <summary>
        /// Unsigned to match the 32-bit PE header fields of the same names; the int literals in
        /// Proven convert implicitly because they are non-negative constants in range.
        /// </summary>
        internal readonly uint TimeDateStamp,SizeOfImage;
        internal ProvenModule(string name,string fileVersion,uint timeDateStamp,uint sizeOfImage)
        { Name=name;FileVersion=fileVersion;TimeDateStamp=timeDateStamp;SizeOfImage=sizeOfImage; }
    }
    /// <summary>
    /// Groups the module records that belong to one build.
    /// </summary>
    internal sealed class ProvenBuild
    {
        /// <summary>
        /// Stored as given; in the tables, the version's first component equals the year's last two
        /// digits.
        /// </summary>
        internal readonly int Year;
        internal readonly string VersionBuild;
        internal readonly ProvenModule[] Modules;
        internal ProvenBuild(int year,string versionBuild,ProvenModule[] modules)
        { Year=year;VersionBuild=versionBuild;Modules=modules; }
    }
}
