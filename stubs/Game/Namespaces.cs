/*
 * Stand-in for two of the host game's helper namespaces that the plug-in imports (its core
 * library and its extension methods). Nothing in them is called; each holds one empty class so the
 * imports resolve.
 */
namespace Zorro.Core
{
    public static class CoreMarker { }
}

namespace pworld.Scripts.Extensions
{
    public static class ExtensionsMarker { }
}
