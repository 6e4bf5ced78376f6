/*
 * Three outcomes of resolving an identity: no readable element, non-physical, or physical
 * instance.
 */
namespace FentaRel.Services.Coordination
{
    internal enum CoordinationOwnerKind { Missing, Metadata, PhysicalInstance }
}
