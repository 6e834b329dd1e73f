/*
 * Declares the attribute the runtime reads to let this assembly reach another assembly's
 * non-public members.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The name is kept only in the attribute's metadata, so the body stays empty.
        /// </summary>
        internal IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
