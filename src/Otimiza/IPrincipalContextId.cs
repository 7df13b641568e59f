using System;

namespace Otimiza
{
    /// <summary>
    /// A principal that carries the id of its context (session or tenant), written to the SQL log.
    /// </summary>
    public interface IPrincipalContextId
    {
        Guid ContextId { get; }
    }
}
