/*
 * Defines an empty sealed attribute with no members or usage restrictions.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
