/*
 * Exercises business objects built on CytatorBusinessBase and CytatorSearchBase without the tests
 * issuing SQL themselves. Pessoa declares validation attributes on its properties and routes every
 * write through SetValue. The tests show that SetValue raises PropertyChanged, marks the object
 * dirty and rechecks the property's rules. CustomRule names a private method with the signature
 * (value, RuleArgs) that returns whether the value passes. The tests cover broken rules through
 * BrokenRulesCollection and IDataErrorInfo, dependant-property rechecks, edit levels with
 * BeginEdit, CancelEdit and ApplyEdit, and the New and Loaded state flags. They also cover date
 * text parsing and Clone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CoreLibrary;
using CoreLibrary.Business;
using CoreLibrary.Connector;
using Csla;
using Xunit;

namespace CoreLibrary.Tests
{
	[Serializable]
	[Table("Pessoa")]
	public class Pessoa : CytatorBusinessBase<Pessoa>
	{
		/// <summary>
		/// Each object gets its own Guid key at construction. The clone test expects a copy to keep
		/// it.
		/// </summary>
		private Guid _id = Guid.NewGuid();
		private string _nome;
		private string _cpf;
		private string _cnpj;
		private string _documento;
		private int _idade;
		private int _limite;
		private decimal _desconto;
		/// <summary>
		/// Starts at 0 rather than null, so FilhosValido passes on a new object.
		/// </summary>
		private int? _filhos = 0;
		private string _apelido;
		private SmartDate _nascimento;
		private CytatorSmartDate _cadastro;

		/// <summary>
		/// The constructor is private, so instances come from the inherited static New.
		/// </summary>
		private Pessoa() { }

		public override CytatorSqlConnector GetConnector() => CoreDatabase.Principal;

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		/// <summary>
		/// "Muito comprido" has 14 characters and breaks the 10-character limit. DependantProperty
		/// makes any change to Nome recheck Apelido's rule, which compares against Nome.
		/// </summary>
		[ValueRequired, StringMaxLength(10)]
		[DependantProperty("Apelido")]
		public string Nome { get => _nome; set => SetValue(value, ref _nome); }

		/// <summary>
		/// "529.982.247-25" is accepted and "529.982.247-26" is rejected, so the last digit
		/// matters, not just the format.
		/// </summary>
		[CpfRequired]
		public string Cpf { get => _cpf; set => SetValue(value, ref _cpf); }

		[CnpjRequired]
		public string Cnpj { get => _cnpj; set => SetValue(value, ref _cnpj); }

		/// <summary>
		/// Accepts the 11-digit string used in Loaded and the 14-digit one in the validation test,
		/// but rejects "123".
		/// </summary>
		[CpfCnpjRequired]
		public string Documento { get => _documento; set => SetValue(value, ref _documento); }

		/// <summary>
		/// 30 passes. 17 and 100 each break a bound, and so do -0.5 and 100.5 for Desconto.
		/// </summary>
		[MinValue(18), MaxValue(99)]
		public int Idade { get => _idade; set => SetValue(value, ref _idade); }

		[Range(0, 1000)]
		public int Limite { get => _limite; set => SetValue(value, ref _limite); }

		[MinValue(0), MaxValue(100)]
		public decimal Desconto { get => _desconto; set => SetValue(value, ref _desconto); }

		[CustomRule("FilhosValido", ErrorMessage = "Filhos negativo")]
		public int? Filhos { get => _filhos; set => SetValue(value, ref _filhos); }

		/// <summary>Must differ from Nome: rechecked when Nome changes.</summary>
		[CustomRule("ApelidoDiferente", ErrorMessage = "Apelido igual ao nome")]
		public string Apelido { get => _apelido; set => SetValue(value, ref _apelido); }

		[Ignore]
		public SmartDate Nascimento { get => _nascimento; set => SetValue(value, ref _nascimento); }

		/// <summary>
		/// This setter is write-only. It passes nameof(Nascimento), so the change notice and rules
		/// use Nascimento's name; the date test expects "Nascimento" in PropertyChanged.
		/// </summary>
		[Ignore]
		public string NascimentoTexto { set => SetValue(value, ref _nascimento, nameof(Nascimento)); }

		/// <summary>
		/// Reads through the nullable view of the stored date. An empty date reads as null, as the
		/// date test expects after setting null text.
		/// </summary>
		[Ignore]
		public DateTime? Cadastro { get => _cadastro.DateNullable; set => SetValue(value, ref _cadastro); }

		[Ignore]
		public string CadastroTexto { get => _cadastro.Text; set => SetValue(value, ref _cadastro, nameof(Cadastro)); }

		/// <summary>
		/// A plain auto-property that does not go through SetValue. The edit test still expects a
		/// change made to the referenced object to survive an ApplyEdit and a later CancelEdit.
		/// </summary>
		[Ignore]
		public Pessoa Responsavel { get; set; }

		/// <summary>
		/// A null nickname passes. Otherwise it must differ from Nome, so Nome "Bia" with Apelido
		/// "Bia" breaks it.
		/// </summary>
		private bool ApelidoDiferente(string value, RuleArgs e) => value == null || value != Nome;

		private bool FilhosValido(int? value, RuleArgs e) => value == null || value >= 0;

		/// <summary>A loaded (old) object, as the connector leaves one after a fetch.</summary>
		public static Pessoa Loaded()
		{
			// Fills a fully valid set of values before MarkOld, so the result is neither new nor
			// dirty and passes every rule.
			var p = New();
			p.Nome = "Ana"; p.Cpf = "529.982.247-25"; p.Cnpj = "11.222.333/0001-81"; p.Documento = "52998224725"; p.Idade = 30;
			p.NascimentoTexto = "2001-02-03"; p.CadastroTexto = "2021-01-02";
			p.MarkOld();
			return p;
		}
	}

	public class Busca : CytatorSearchBase<Busca>
	{
		private string _termo;
		private byte[] _chave;

		private Busca() { }

		[ValueRequired]
		public string Termo { get => _termo; set => SetValue(value, ref _termo); }

		[ValueRequired]
		public byte[] Chave { get => _chave; set => SetValue(value, ref _chave); }
	}

	public class BusinessObjectTests
	{
		[Fact]
		public void Search_object_starts_with_its_rules_checked()
		{
			var busca = Busca.New();
			// A new search object is already invalid because both required fields are empty. A
			// one-byte array is enough to satisfy ValueRequired on Chave.
			Assert.False(busca.IsValid);
			busca.Termo = "abc";
			busca.Chave = new byte[] { 1 };
			Assert.True(busca.IsValid);
		}

		[Fact]
		public void Validation_reports_each_broken_rule_and_clears_it_when_fixed()
		{
			var p = Pessoa.New();
			// A new Pessoa is checked at creation, so the empty required Nome is reported before
			// any property is set.
			Assert.False(p.IsValid);
			Assert.Contains(p.BrokenRulesCollection, r => r.PropertyName == "Nome");

			p.Nome = "Ana"; p.Cpf = "529.982.247-25"; p.Cnpj = "11.222.333/0001-81"; p.Documento = "11222333000181"; p.Idade = 30;
			Assert.True(p.IsValid, p.BrokenRulesCollection.ToString());

			// Each assignment breaks exactly one property's rule. The loop below expects all eight
			// properties to appear in BrokenRulesCollection.
			p.Cpf = "529.982.247-26"; p.Cnpj = "11.222.333/0001-80"; p.Documento = "123"; p.Idade = 17; p.Limite = 1001; p.Nome = "Muito comprido"; p.Desconto = -0.5m; p.Filhos = -1;
			foreach (var property in new[] { "Cpf", "Cnpj", "Documento", "Idade", "Limite", "Nome", "Desconto", "Filhos" })
				Assert.Contains(p.BrokenRulesCollection, r => r.PropertyName == property);
			p.Idade = 100; p.Desconto = 100.5m;
			Assert.Contains(p.BrokenRulesCollection, r => r.PropertyName == "Idade");
			Assert.Contains(p.BrokenRulesCollection, r => r.PropertyName == "Desconto");

			// The indexer gives a property's messages, or string.Empty when it has none. Error and
			// the collection's text both include each property message.
			var info = (IDataErrorInfo)p;
			Assert.NotEqual(string.Empty, info["Cpf"]);
			Assert.Equal(string.Empty, info["Apelido"]);
			Assert.Contains(info["Cpf"], info.Error);
			Assert.Contains(info["Cpf"], p.BrokenRulesCollection.ToString());
		}

		[Fact]
		public void Custom_rule_is_rechecked_when_its_dependant_property_changes()
		{
			var p = Pessoa.New();
			p.Nome = "Ana";
			p.Apelido = "Bia";
			Assert.DoesNotContain(p.BrokenRulesCollection, r => r.PropertyName == "Apelido");

			p.Nome = "Bia";
			// Only Nome changed, yet the Apelido rule reran against the new Nome. It reports the
			// ErrorMessage given in CustomRule.
			var broken = Assert.Single(p.BrokenRulesCollection, r => r.PropertyName == "Apelido");
			Assert.Equal("Apelido igual ao nome", broken.ErrorMessage);
		}

		[Fact]
		public void CancelEdit_restores_the_values_and_ApplyEdit_keeps_them()
		{
			var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled);
			var p = Pessoa.Loaded();
			p.CurrentConnection = cn;
			p.Responsavel = Pessoa.Loaded();
			p.BeginEdit();
			p.Nome = "Bruno";
			p.Idade = 40;
			p.CancelEdit();
			Assert.Equal("Ana", p.Nome);
			Assert.Equal(30, p.Idade);
			// CancelEdit restores the property values, but CurrentConnection stays the same
			// instance.
			Assert.Same(cn, p.CurrentConnection);

			p.BeginEdit();
			p.Nome = "Carla";
			p.Responsavel.Nome = "Bia";
			// ApplyEdit accepts the level, so the later BeginEdit and CancelEdit only roll back to
			// the state after ApplyEdit. That state includes Nome "Carla" and the child's "Bia".
			p.ApplyEdit();
			p.BeginEdit();
			p.Idade = 41;
			p.CancelEdit();
			Assert.Equal("Carla", p.Nome);
			Assert.Equal("Bia", p.Responsavel.Nome);
		}

		[Fact]
		public void New_Delete_and_IsSavable_follow_the_object_state()
		{
			var p = Pessoa.New();
			Assert.True(p.IsNew);
			Assert.True(p.IsDirty);
			// A new object is dirty but not savable, because Cpf, Cnpj, Documento and Idade still
			// break rules. Delete on a new object does not set IsDeleted.
			Assert.False(p.IsSavable);
			p.Delete();
			Assert.False(p.IsDeleted);

			var loaded = Pessoa.Loaded();
			Assert.False(loaded.IsNew);
			Assert.False(loaded.IsDirty);
			// A loaded object is valid but not dirty, so it is not savable until one property
			// changes. Delete then marks it deleted and dirty.
			Assert.False(loaded.IsSavable);
			loaded.Idade = 31;
			Assert.True(loaded.IsSavable);
			loaded.Delete();
			Assert.True(loaded.IsDeleted);
			Assert.True(loaded.IsDirty);
		}

		[Fact]
		public void Date_text_is_a_change_only_when_it_names_another_date()
		{
			var p = Pessoa.Loaded();
			var changed = new List<string>();
			p.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

			// Surrounding spaces are trimmed, and both texts name the dates already stored. No
			// PropertyChanged is raised and the object stays clean.
			p.NascimentoTexto = " 2001-02-03 ";
			p.CadastroTexto = "2021-01-02";
			Assert.Empty(changed);
			Assert.False(p.IsDirty);

			// Blank text and null each clear the date and raise exactly one notice, under the date
			// property's name. The first check compares SmartDate with a null string through its
			// operator.
			p.NascimentoTexto = "  ";
			p.CadastroTexto = null;
			Assert.Equal(new[] { "Nascimento", "Cadastro" }, changed);
			Assert.True(p.Nascimento == (string)null);
			Assert.Null(p.Cadastro);
			Assert.True(p.IsDirty);
		}

		[Fact]
		public void Clone_is_a_deep_copy()
		{
			var p = Pessoa.Loaded();
			p.CurrentConnection = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled);
			// The copy does not carry the connection over.
			var copy = p.Clone();
			Assert.Null(copy.CurrentConnection);
			copy.Nome = "Outra";
			Assert.Equal("Ana", p.Nome);
			Assert.Equal(p.Id, copy.Id);
			// Equality and the hash code still match after the copy's Nome changed, so they do not
			// depend on Nome.
			Assert.Equal(p, copy);
			Assert.Equal(p.GetHashCode(), copy.GetHashCode());
			Assert.False(copy.IsNew);
		}
	}
}
