/*
 * Marks a property as a merge key with an OrderIndex that only a constructor sets; the
 * parameterless constructor leaves it 0.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MergeKeyAttribute : Attribute
    {
        public Int32 OrderIndex { get; private set; }
        public MergeKeyAttribute() { }
        public MergeKeyAttribute(Int32 orderIndex)
        {
            this.OrderIndex = orderIndex;
        }
    }
}
