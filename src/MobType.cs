/*
 * Enemy types, numbered explicitly so each member keeps its value.
 */
namespace SkyfallIsles;

public enum MobType
{
    Slime = 0,
    SlimeSmall = 1,
    Skeleton = 2,
}
