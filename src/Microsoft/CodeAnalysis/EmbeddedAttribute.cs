/*
 * Marker attribute the C# compiler places on helper types it embeds in an assembly.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}
