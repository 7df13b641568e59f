using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace CoreLibrary
{
    /// <summary>
    /// Classe que representa a lista de connectionstrings
    /// </summary>
    [Serializable]
    public class ConnectionStringCollection : IList<string>
    {
        /// <summary>
        /// Lista de string de conexoes
        /// </summary>
        List<string> _connectionStringList = new List<string>();

        /// <summary>
        /// Indice marcado
        /// </summary>
        private int _markIndex;

        /// <summary>
        /// Connectionstring selecionada
        /// </summary>
        public int SelectedIndex { get; private set; }

        /// <summary>
        /// Quantidade de itens na lista
        /// </summary>
        public int Count
        {
            // SelectedIndex is not adjusted when items are inserted or removed, except that a
            // removal that leaves it past the end returns it to 0.
            get { return _connectionStringList.Count; }
        }

        /// <summary>
        /// Valor que indica se é somente leitura
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Indexador da classe
        /// </summary>
        public string this[int index]
        {
            get
            {
                return _connectionStringList[index];
            }

            set
            {
                _connectionStringList[index] = value;
            }
        }

        public ConnectionStringCollection()
        { }

        private static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        { }

        /// <summary>
        /// Marcar o inicio de uma nova conexao
        /// </summary>
        public void MarkStartConnection()
        {
            // Records where a rotation round starts, so MoveNext can tell when every entry has
            // been tried once.
            _markIndex = SelectedIndex;
        }

        /// <summary>
        /// Retorna a connectionString da posicao atual
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString()
        {
            // On an empty list this throws ArgumentOutOfRangeException, because SelectedIndex is
            // 0.
            return this[SelectedIndex];
        }

        /// <summary>
        /// Metodo que fara a marcacao de qual connectionstring devera ser utilizada
        /// </summary>
        /// <returns>True caso possa utilizar outra connectionstring, caso contrario false</returns>
        public bool MoveNext()
        {
            // Wraps around, for example with three items and the mark at 1: 2 and 0 return true,
            // and reaching 1 again returns false.
            SelectedIndex++;

            // Se chegou no final da lista, reinicializa o index
            if (SelectedIndex >= Count)
                SelectedIndex = 0;

            // Compara o final da marcacao para evitar ficar em loop infinito caso nao encontre nenhuma conexao
            if (SelectedIndex == _markIndex)
                return false;

            // With a single item the index wraps straight back to the mark, so MoveNext returns
            // false at once.
            return true;
        }

        #region Metodos da classe

        /// <summary>
        /// Metodo que limpa todos os itens da lista
        /// </summary>
        public void Clear()
        {
            _connectionStringList.Clear();

            // Inicializa as variaveis de controle
            SelectedIndex = 0;
            // Both indexes are reset together so MoveNext does not compare against a mark from the
            // old contents.
            _markIndex = 0;
        }

        /// <summary>
        /// Metodo que atualiza a atual
        /// </summary>
        /// <param name="connectionString"></param>
        public void SetCurrent(string connectionString)
        {
            int currentIndex = SelectedIndex;

            SelectedIndex = IndexOf(connectionString);

            // An unknown string leaves the current selection unchanged instead of setting it to
            // -1.
            if (SelectedIndex == -1)
                SelectedIndex = currentIndex;
        }

        /// <summary>
        /// Retora a posicao do item consultado
        /// </summary>
        /// <param name="item">Url</param>
        /// <returns>Posicao do item</returns>
        public int IndexOf(string item)
        {
            return _connectionStringList.IndexOf(item);
        }

        /// <summary>
        /// Metodo que efetua a insercao de um item na lista
        /// </summary>
        /// <param name="index">Posicao de insercao</param>
        /// <param name="item">Url</param>
        public void Insert(int index, string item)
        {
            _connectionStringList.Insert(index, item);
        }

        /// <summary>
        /// Metodo que remove um item da lista
        /// </summary>
        /// <param name="index">Posicao do item</param>
        public void RemoveAt(int index)
        {
            _connectionStringList.RemoveAt(index);
            ResetIndexesPastTheEnd();
        }

        /// <summary>
        /// Metodo que efetua a insercao de um novo item na lista
        /// </summary>
        /// <param name="item">Url</param>
        public void Add(string item)
        {
            _connectionStringList.Add(item);
        }

        public bool Contains(string item)
        {
            return _connectionStringList.Contains(item);
        }

        /// <summary>
        /// Metodo que efetua a copia da lista atual para outra lista
        /// </summary>
        /// <param name="array">Lista de destino</param>
        /// <param name="arrayIndex">Posicao de inicio</param>
        public void CopyTo(string[] array, int arrayIndex)
        {
            _connectionStringList.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Metodo que remove um item da lista
        /// </summary>
        /// <param name="item">Url</param>
        /// <returns></returns>
        public bool Remove(string item)
        {
            bool removed = _connectionStringList.Remove(item);
            ResetIndexesPastTheEnd();
            return removed;
        }

        /// <summary>
        /// After a removal, an index past the end returns to 0, as MoveNext wraps; the mark too, so
        /// MoveNext can still reach it and end a round.
        /// </summary>
        private void ResetIndexesPastTheEnd()
        {
            if (SelectedIndex >= Count)
                SelectedIndex = 0;
            if (_markIndex >= Count)
                _markIndex = 0;
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _connectionStringList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _connectionStringList.GetEnumerator();
        }

        /// <summary>
        /// Metodo que efetua a inclusao de uma colecao por copia
        /// </summary>
        /// <param name="collection">Colecao com os dados a serem copiados</param>
        public void AddRange(IEnumerable<string> collection)
        {
            _connectionStringList.AddRange(collection);
        }
        #endregion
    }
}
