/*
 * Fixed CSS that lets long text wrap and break inside words.
 */
using System;

namespace Diagnostics.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class WrapWordAttribute : Attribute, IStyle
    {
        public string CSS { get; } = $"white-space: normal; word-wrap: break-word;";
    }
}
