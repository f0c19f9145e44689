namespace System.Runtime.CompilerServices
{
    /// <summary>Lets this assembly reach the non-public members of the named assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The runtime reads this attribute by its name and namespace; the argument is never kept,
        /// and no body is needed.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
