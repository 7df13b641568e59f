// Stand-in for the CSLA .NET library, which no registry here serves: only the members CoreLibrary calls.
using System.Security.Principal;

namespace Csla
{
	/// <summary>
	/// The application's current user: the application sets it, the library reads it.
	/// </summary>
	public static class ApplicationContext
	{
		public static IPrincipal User { get; set; }
	}
}
