/*
 * Roles an island can take, numbered from zero, so Shore is the default value.
 */
namespace SkyfallIsles;

public enum IslandKind
{
    Shore = 0,
    Main = 1,
    Apex = 2,
    Throne = 3,
    Step = 4,
    Treasure = 5,
    Ledge = 6,
    Satellite = 7,
    Debris = 8,
    Perch = 9,
    Crumble = 10,
    Giant = 11,
    Hub = 12,
}
