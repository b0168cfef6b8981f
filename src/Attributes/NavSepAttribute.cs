/*
 * A marker attribute with no data, allowed only on classes.
 */
using System;

namespace Diagnostics.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    class NavSepAttribute : Attribute
    {
    }
}
