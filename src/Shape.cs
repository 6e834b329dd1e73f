/*
 * Island shapes, numbered explicitly so reordering members never changes their values.
 */
namespace SkyfallIsles;

public enum Shape
{
    Disc = 0,
    Pillar = 1,
    Slab = 2,
    Shard = 3,
    Beach = 4,
    Arch = 5,
}
