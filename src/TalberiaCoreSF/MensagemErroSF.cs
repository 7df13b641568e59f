namespace TalberiaCoreSF
{
    /// <summary>
    /// Error texts of the Try methods.
    /// </summary>
    public static class MensagemErroSF
    {
        public const string RegistroNaoEncontrado = "Nenhum registro de {0} foi encontrado.";
        public const string ObjetoNaoValido = "O objeto não é válido: {0}";
        public const string FalhaAoCriar = "Falha ao criar o objeto: {0}";
        public const string FalhaAoBuscar = "Falha ao buscar os dados: {0}";
        public const string FalhaAoSalvar = "Falha ao salvar o objeto: {0}";
        public const string FalhaAoExcluir = "Falha ao excluir o objeto: {0}";
    }

    /// <summary>
    /// Texts of faults in the caller's code.
    /// </summary>
    public static class MensagemDefeitoSF
    {
        public const string ArgumentoNulo = "Um argumento obrigatório foi passado nulo. {0}";
    }
}
