// Stand-in for the CSLA .NET library, which no registry here serves: only the members CoreLibrary calls.
using System;

namespace Csla
{
	/// <summary>
	/// A value read from a data reader could not be loaded into an object.
	/// </summary>
	[Serializable]
	public class DataReaderException : Exception
	{
		public DataReaderException(Exception innerException)
			: base(innerException.Message, innerException)
		{
		}
	}
}
