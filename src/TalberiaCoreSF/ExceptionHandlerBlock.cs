using System;

namespace TalberiaCoreSF
{
    /// <summary>
    /// Turns an exception caught by a Try method into an error Mensagem naming the operation.
    /// </summary>
    public static class ExceptionHandlerBlock
    {
        public static void CatchNewBlock(Exception ex, ref Mensagem mensagem)
        {
            mensagem = new Mensagem(string.Format(MensagemErroSF.FalhaAoCriar, Describe(ex)));
        }

        public static void CatchGetBlock(Exception ex, ref Mensagem mensagem)
        {
            mensagem = new Mensagem(string.Format(MensagemErroSF.FalhaAoBuscar, Describe(ex)));
        }

        public static void CatchSaveBlock(Exception ex, ref Mensagem mensagem)
        {
            mensagem = new Mensagem(string.Format(MensagemErroSF.FalhaAoSalvar, Describe(ex)));
        }

        public static void CatchDeleteBlock(Exception ex, ref Mensagem mensagem)
        {
            mensagem = new Mensagem(string.Format(MensagemErroSF.FalhaAoExcluir, Describe(ex)));
        }

        /// <summary>
        /// The message of the exception and of each inner exception, outermost first.
        /// </summary>
        private static string Describe(Exception ex)
        {
            var text = ex.Message;
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                text += " " + inner.Message;
            return text;
        }
    }
}
