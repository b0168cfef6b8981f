/*
 * Defines IStyle, which supplies a CSS declaration, and a text alignment attribute for properties
 * that turns a TextAlignment choice into one text-align rule.
 */
using System;

namespace Diagnostics.Attributes
{
    public interface IStyle
    {
        string CSS { get; }
    }

    public enum TextAlignment
    {
        Left,
        Right,
        Center
    }

    [AttributeUsage(AttributeTargets.Property)]
    class TextAlignAttribute : Attribute, IStyle
    {
        private readonly string _alignLeft = "text-align: left;";
        private readonly string _alignCenter = "text-align: center;";
        private readonly string _alignRight = "text-align: right;";

        public string CSS { get; }

        public TextAlignAttribute(TextAlignment textAlignment) 
        {
            // Each case picks one fixed rule; the default branch catches cast values outside the
            // enum, so (TextAlignment)7 still gives "text-align: left;".
            switch (textAlignment)
            {
                case TextAlignment.Left:
                    this.CSS = _alignLeft;
                    break;
                case TextAlignment.Right:
                    this.CSS = _alignRight;
                    break;
                case TextAlignment.Center:
                    this.CSS = _alignCenter;
                    break;
                default:
                    this.CSS = _alignLeft;
                    break;
            }
        }
    }
}
