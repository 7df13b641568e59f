namespace CoreLibrary {
    /// <summary>
    ///   Uma classe de recurso de tipo de alta segurança, para pesquisar cadeias de caracteres localizadas etc.
    /// </summary>
    // Essa classe foi gerada automaticamente pela classe StronglyTypedResourceBuilder
    // através de uma ferramenta como ResGen ou Visual Studio.
    // Para adicionar ou remover um associado, edite o arquivo .ResX e execute ResGen novamente
    // com a opção /str, ou recrie o projeto do VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ErrorCoreLibrary {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ErrorCoreLibrary() {
        }
        
        /// <summary>
        ///   Retorna a instância de ResourceManager armazenada em cache usada por essa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CoreLibrary.ErrorCoreLibrary", typeof(ErrorCoreLibrary).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Substitui a propriedade CurrentUICulture do thread atual para todas as
        ///   pesquisas de recursos que usam essa classe de recurso de tipo de alta segurança.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Procura uma cadeia de caracteres localizada semelhante a Nenhuma coluna identificada com ROWGUID na tabela {0}!.
        /// </summary>
        internal static string ColunaRowGuidNaoConfigurada {
            get {
                return ResourceManager.GetString("ColunaRowGuidNaoConfigurada", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Procura uma cadeia de caracteres localizada semelhante a Database connection exception.
        /// </summary>
        internal static string DatabaseConnectionException {
            get {
                return ResourceManager.GetString("DatabaseConnectionException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Procura uma cadeia de caracteres localizada semelhante a Falha ao desmarcar os dados replicados na tabela: {0}.
        /// </summary>
        internal static string FalhaAoDesmarcarDadosReplicados {
            get {
                return ResourceManager.GetString("FalhaAoDesmarcarDadosReplicados", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Procura uma cadeia de caracteres localizada semelhante a Falha ao realizar a replicação da tabela {0}.
        /// </summary>
        internal static string FalhaAoReplicar {
            get {
                return ResourceManager.GetString("FalhaAoReplicar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Procura uma cadeia de caracteres localizada semelhante a Não foi possível replicar a exclusão da tabela {0} para o: {1}.
        ///SqlException {2}.
        /// </summary>
        internal static string FalhaAoReplicarExclusao {
            get {
                return ResourceManager.GetString("FalhaAoReplicarExclusao", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Procura uma cadeia de caracteres localizada semelhante a Estruturas de tabelas divergentes para a tabela{0}
        ///Estrutura Principal:....{1}
        ///Estrutura Replica:..........{2}.
        /// </summary>
        internal static string TabelasEstruturasDivergentes {
            get {
                return ResourceManager.GetString("TabelasEstruturasDivergentes", resourceCulture);
            }
        }
    }
}
