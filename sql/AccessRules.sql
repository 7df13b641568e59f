-- The rights of each profile over each permission, read by CoreLibrary.AccessRuleInfo.
CREATE TABLE Acesso_PerfisPermissoes (
	PerfilId uniqueidentifier NOT NULL,
	PermissaoNome nvarchar(200) NOT NULL,
	Visualizar bit NOT NULL DEFAULT 0,
	Adicionar bit NOT NULL DEFAULT 0,
	Alterar bit NOT NULL DEFAULT 0,
	Excluir bit NOT NULL DEFAULT 0,
	Executar bit NOT NULL DEFAULT 0,
	PRIMARY KEY (PerfilId, PermissaoNome)
)
GO
CREATE PROCEDURE Acesso_PerfisPermissoes_Get @PerfilId uniqueidentifier, @PermissaoNome nvarchar(200) AS
SELECT PerfilId, PermissaoNome, Visualizar, Adicionar, Alterar, Excluir, Executar
FROM Acesso_PerfisPermissoes
WHERE PerfilId = @PerfilId AND PermissaoNome = @PermissaoNome
GO
