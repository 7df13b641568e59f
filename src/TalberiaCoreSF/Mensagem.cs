using System;

namespace TalberiaCoreSF
{
    /// <summary>
    /// The result of a Try method: success when made with no text, an error carrying its text otherwise.
    /// </summary>
    [Serializable]
    public class Mensagem
    {
        public Mensagem()
        {
            Sucesso = true;
            Texto = string.Empty;
        }

        public Mensagem(string texto)
        {
            Sucesso = false;
            Texto = texto;
        }

        public bool Sucesso { get; private set; }

        public string Texto { get; private set; }
    }
}
