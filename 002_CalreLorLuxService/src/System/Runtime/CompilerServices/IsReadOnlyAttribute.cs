using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// This attribute is used to indicate that a struct should be readonly
    /// </summary>
    internal sealed class IsReadOnlyAttribute : Attribute
    {
        /// <summary>
        /// Marks readonly structs; defined here because the target framework does not provide it.
        /// </summary>
        public IsReadOnlyAttribute()
        {
        }
    }
}
