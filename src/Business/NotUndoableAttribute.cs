/*
 * Marker attribute for fields; it carries no data or behavior.
 */
using System;

namespace CoreLibrary.Business
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NotUndoableAttribute : Attribute
    {
        public NotUndoableAttribute()
        {
        }
    }
}
