/*
 * Turns an em count into CSS; for example, 2 gives "Padding-Left: 2em;".
 */
using System;

namespace Diagnostics.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PaddingLeftAttribute : Attribute, IStyle
    {
        public string CSS { get; }
        public PaddingLeftAttribute(int value)
        {
            CSS = $"Padding-Left: {value}em;";
        }
    }
}
