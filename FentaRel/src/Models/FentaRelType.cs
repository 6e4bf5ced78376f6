/*
 * Eight string constants, each equal to its own member name. Being const, they are compiled into
 * any assembly that reads them, so a changed value needs those assemblies rebuilt.
 */
namespace FentaRel.Models
{
    public static class FentaRelType
    {
        public const string PipeRack = "PipeRack";
        public const string MultitradeRack = "MultitradeRack";
        public const string Strut = "Strut";
        public const string PipeHanger = "PipeHanger";
        public const string RiserClamp = "RiserClamp";
        public const string PipeClamp = "PipeClamp";
        public const string DuctClamp = "DuctClamp";
        public const string ConduitClamp = "ConduitClamp";
    }
}
