/*
 * Defines a Produto business object bound to the Produto table and runs it once through create,
 * save, read, filtered query, delete and count against the principal database. The properties go
 * through SetValue, and their attributes match the columns that Main creates.
 */
using System;
using CoreLibrary;
using CoreLibrary.Business;
using CoreLibrary.Connector;

namespace Example
{
	/// <summary>A product kept in the Produto table.</summary>
	[Serializable]
	[Table("Produto")]
	public class Produto : CytatorBusinessBase<Produto>
	{
		/// <summary>
		/// A new instance already holds its key before it is saved, so Id can be read back right
		/// after Save.
		/// </summary>
		private Guid _id = Guid.NewGuid();
		private string _nome;
		private decimal _preco;

		/// <summary>
		/// Callers get instances through the static members such as New and Get, not through new.
		/// </summary>
		private Produto() { }

		public override CytatorSqlConnector GetConnector() => CoreDatabase.Principal;

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		/// <summary>
		/// The limit of 50 matches the nvarchar(50) NOT NULL column created in Main.
		/// </summary>
		[ValueRequired, StringMaxLength(50)]
		public string Nome { get => _nome; set => SetValue(value, ref _nome); }

		[ValueRequired]
		public decimal Preco { get => _preco; set => SetValue(value, ref _preco); }
	}

	public static class Program
	{
		public static void Main()
		{
			// The table is created only when it is absent, so running Main again keeps rows from
			// earlier runs.
			CoreDatabase.Principal.Execute("IF OBJECT_ID('Produto') IS NULL CREATE TABLE Produto (Id uniqueidentifier NOT NULL PRIMARY KEY, Nome nvarchar(50) NOT NULL, Preco decimal(10,2) NOT NULL)");

			var produto = Produto.New();
			produto.Nome = "Caderno";
			produto.Preco = 12.50m;
			// Format arguments are evaluated left to right, so IsValid is read before Save runs.
			Console.WriteLine("New: valid {0}, saved {1} row", produto.IsValid, produto.Save());

			var lido = Produto.Get(produto.Id);
			Console.WriteLine("Get: {0} {1} {2}", lido.Id, lido.Nome, lido.Preco);

			// The row saved above has Preco 12.50, so it passes Preco > 10 and is listed.
			foreach (var item in Produto.Select("Preco > ?", 10m))
				Console.WriteLine("Select: {0} {1}", item.Nome, item.Preco);

			Console.WriteLine("Delete: {0} row", Produto.Delete(produto.Id));
			// This counts rows that still have the Id just deleted.
			Console.WriteLine("After delete: {0} rows", Produto.SelectCount("Id = ?", produto.Id));
		}
	}
}
