
namespace ReplicacaoLibrary
{
    /// <summary>
    /// Armazena as configurações de uma tabela para a replicação
    /// </summary>
    [System.Serializable]
    public class TableConfig
    {

        #region Attributes
        /// <summary>
        /// Empty by default, unlike every other name here, so each configuration has to set the
        /// table name itself; the remaining fields already hold working default column names.
        /// </summary>
        private string _tableName = string.Empty;
        private string _primaryKeyColumnName = "Id";
        /// <summary>
        /// Column that assigns each row to a group. Its default differs per table only if a
        /// configuration overrides it.
        /// </summary>
        private string _groupKeyColumnName = "Principal_GrupoGerencialId";
        /// <summary>
        /// Column that flags a row as pending replication. It works alongside the last-update
        /// column to decide which rows are due for export.
        /// </summary>
        private string _dataChangedColumnName = "ReplicacaoPendente";
        private string _lastUpdatedColumnName = "UltimaAlteracaoDataHora";
        /// <summary>
        /// Deletions are recorded in a single shared log table. Each row in it names its source
        /// table in the column given by _tableDeleteTableColumnName, so several replicated tables
        /// can use the same log.
        /// </summary>
        private string _tableDeleteName = "Replicacao_DadosExclusao";
        private string _tableDeletePrimaryKeyColumnName = "Id";
        private string _tableDeleteTableColumnName = "NomeTabela";
        /// <summary>
        /// Batch size for the data export, 1000 rows unless changed. The setter accepts any int,
        /// including zero or negative values, without checking.
        /// </summary>
        private int _maxRows = 1000;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>The name of the table.</value>
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the primary key column.
        /// </summary>
        /// <value>The name of the primary key column.</value>
        public string PrimaryKeyColumnName
        {
            get { return _primaryKeyColumnName; }
            set { _primaryKeyColumnName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the GroupKey column.
        /// </summary>
        /// <value>The name of the GroupKey column.</value>
        public string GroupKeyColumnName
        {
            get { return _groupKeyColumnName; }
            set { _groupKeyColumnName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the data changed column.
        /// </summary>
        /// <value>The name of the data changed column.</value>
        public string DataChangedColumnName
        {
            get { return _dataChangedColumnName; }
            set { _dataChangedColumnName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the last updated column.
        /// </summary>
        /// <value>The name of the last updated column.</value>
        public string LastUpdatedColumnName
        {
            get { return _lastUpdatedColumnName; }
            set { _lastUpdatedColumnName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the Table Delete used to delete.
        /// </summary>
        /// <value>The name of the Table Delete.</value>
        public string TableDeleteName
        {
            get { return _tableDeleteName; }
            set { _tableDeleteName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the Table Delete primary key column.
        /// </summary>
        /// <value>The name of the Table Delete primary key column.</value>
        public string TableDeletePrimaryKeyColumnName
        {
            get { return _tableDeletePrimaryKeyColumnName; }
            set { _tableDeletePrimaryKeyColumnName = value; }
        }
        /// <summary>
        /// Gets or sets the name of the Table Delete table column name.
        /// </summary>
        /// <value>The name of the Table Delete table column name.</value>
        public string TableDeleteTableColumnName
        {
            get { return _tableDeleteTableColumnName; }
            set { _tableDeleteTableColumnName = value; }
        }
        /// <summary>
        /// Gets or sets the max rows for to divided the data export.
        /// </summary>
        /// <value>The max rows for to divided the data export.</value>
        public int MaxRows
        {
            get { return _maxRows; }
            set { _maxRows = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public TableConfig Clone()
        {
            // Copies the whole object graph through serialization, so the class must stay
            // [Serializable] and every field added later must be serializable too. The copy shares
            // no state with this instance, so changing the clone's settings leaves the original
            // untouched.
            return Talberia.Serialization.ObjectCloner.Clone<TableConfig>(this);
        }
        #endregion
    }
}
