/*
 * Tags a property with an OutputQueryType, set once by the required constructor argument.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutputQueryAttribute : Attribute
    {
        public OutputQueryType OutputType { get; private set; }

        public OutputQueryAttribute(OutputQueryType outputType)
        {
            OutputType = outputType;
        }
    }
}
