/*
 * Tags a property with an OutputParameterType that only the constructor sets, so it is fixed once
 * applied.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutputParameterAttribute : Attribute
    {
        public OutputParameterType OutputType { get; private set; }

        public OutputParameterAttribute(OutputParameterType outputType)
        {
            OutputType = outputType;
        }
    }
}
