/*
 * Single-byte codes naming each network event raised when a player touches or triggers an island
 * hazard.
 */
namespace SkyfallIsles;

public static class EventKind
{
    public const byte ShakyTouch = 0x01;
    public const byte BridgeTouch = 0x02;
    public const byte SpikeTrigger = 0x03;
    public const byte VineGrab = 0x04;
    public const byte SpiderDrop = 0x06;
    public const byte TempleHold = 0x07;
}
