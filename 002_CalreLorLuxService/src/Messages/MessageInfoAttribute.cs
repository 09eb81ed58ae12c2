/*
 * Gives a message class its wire name for the JSON "type" field. A null name becomes empty, and
 * subclasses don't inherit the attribute.
 */
using System;

namespace CalreLor.LuxService.Messages
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class MessageInfoAttribute : Attribute
    {
        public MessageInfoAttribute(string name)
        {
            Name = name ?? string.Empty;
        }

        public string Name { get; }
    }
}
