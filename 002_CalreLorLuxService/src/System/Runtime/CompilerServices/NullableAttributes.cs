#nullable enable
using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// This attribute is used to indicate where a type is nullable or not.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.Field |
        AttributeTargets.GenericParameter |
        AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// One flag per type position, in compiled order.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Used when the nullability is consistent across the type
        /// </summary>
        /// <param name="d"></param>
        public NullableAttribute(byte d)
        {
            NullableFlags = new byte[] { d };
        }

        /// <summary>
        /// Used to initialize the NullableFlags with the flags in the compiled order
        /// </summary>
        /// <param name="d"></param>
        public NullableAttribute(byte[] d)
        {
            // The array is stored as given, not copied.
            NullableFlags = d;
        }
    }

    /// <summary>
    /// This attribute is used to indicate the default nullability context of a scope.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Struct | AttributeTargets.Method |
        AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Default nullability for members of the marked scope that carry no NullableAttribute.
        /// </summary>
        public readonly byte Flag;

        /// <summary>
        /// Used for when we want to indicate the nullability context for a type
        /// </summary>
        /// <param name="d"></param>
        public NullableContextAttribute(byte d)
        {
            Flag = d;
        }
    }
}
