/*
 * Declares an empty sealed attribute, with missing-XML-comment warning 1591 turned off around it.
 */
#pragma warning disable 1591
// ReSharper disable RedundantNameQualifier
namespace PropertyChanged
{
    using System;

    internal sealed class DoNotNotifyAttribute : Attribute
    {
        public DoNotNotifyAttribute()
        {
        }
    }
}
#pragma warning restore 1591
