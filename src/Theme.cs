/*
 * Island themes; None is zero, so it is the enum's default value.
 */
namespace SkyfallIsles;

public enum Theme
{
    None = 0,
    Wind = 1,
    Tornado = 2,
    Crumble = 3,
    Temple = 4,
    Feather = 5,
    Vents = 6,
    Fire = 7,
    Bounce = 8,
}
