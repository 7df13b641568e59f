/*
 * Read-only contract exposing a login string and five Guid identifiers, none of them settable.
 */
using System;
namespace CoreLibrary
{
    public interface IAutenticacaoInfo
    {
        // Properties
        Guid Id { get; }
        Guid EmpresaId { get; }
        Guid GrupoId { get; }
        Guid OrgaoId { get; }
        string Login { get; }
        Guid PerfilId { get; }

    }
}
