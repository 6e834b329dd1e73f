/*
 * Kinds of step between islands, from ordinary steps to gaps and drops.
 */
namespace SkyfallIsles;

public enum StepKind
{
    Normal = 0,
    HardRise = 1,
    HardGap = 2,
    BridgeGap = 3,
    VineGap = 4,
    Drop = 5,
    BigDrop = 6,
}
