using System;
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
		private Guid _id = Guid.NewGuid();
		private string _nome;
		private string _cpf;
		private string _cnpj;
		private string _documento;
		private int _idade;
		private int _limite;
		private string _apelido;
		private SmartDate _nascimento;
		private CytatorSmartDate _cadastro;

		private Pessoa() { }

		public override CytatorSqlConnector GetConnector() => CoreDatabase.Principal;

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		[ValueRequired, StringMaxLength(10)]
		[DependantProperty("Apelido")]
		public string Nome { get => _nome; set => SetValue(value, ref _nome); }

		[CpfRequired]
		public string Cpf { get => _cpf; set => SetValue(value, ref _cpf); }

		[CnpjRequired]
		public string Cnpj { get => _cnpj; set => SetValue(value, ref _cnpj); }

		[CpfCnpjRequired]
		public string Documento { get => _documento; set => SetValue(value, ref _documento); }

		[MinValue(18), MaxValue(99)]
		public int Idade { get => _idade; set => SetValue(value, ref _idade); }

		[Range(0, 1000)]
		public int Limite { get => _limite; set => SetValue(value, ref _limite); }

		/// <summary>Must differ from Nome: rechecked when Nome changes.</summary>
		[CustomRule("ApelidoDiferente", ErrorMessage = "Apelido igual ao nome")]
		public string Apelido { get => _apelido; set => SetValue(value, ref _apelido); }

		[Ignore]
		public SmartDate Nascimento { get => _nascimento; set => SetValue(value, ref _nascimento); }

		[Ignore]
		public string NascimentoTexto { set => SetValue(value, ref _nascimento, nameof(Nascimento)); }

		[Ignore]
		public DateTime? Cadastro { get => _cadastro.DateNullable; set => SetValue(value, ref _cadastro); }

		[Ignore]
		public string CadastroTexto { get => _cadastro.Text; set => SetValue(value, ref _cadastro, nameof(Cadastro)); }

		private bool ApelidoDiferente(string value, RuleArgs e) => value == null || value != Nome;

		/// <summary>A loaded (old) object, as the connector leaves one after a fetch.</summary>
		public static Pessoa Loaded()
		{
			var p = New();
			p.Nome = "Ana"; p.Cpf = "529.982.247-25"; p.Cnpj = "11.222.333/0001-81"; p.Documento = "52998224725"; p.Idade = 30;
			p.MarkOld();
			return p;
		}
	}

	public class Busca : CytatorSearchBase<Busca>
	{
		private string _termo;

		private Busca() { }

		[ValueRequired]
		public string Termo { get => _termo; set => SetValue(value, ref _termo); }
	}

	public class BusinessObjectTests
	{
		[Fact]
		public void Search_object_starts_with_its_rules_checked()
		{
			var busca = Busca.New();
			Assert.False(busca.IsValid);
			busca.Termo = "abc";
			Assert.True(busca.IsValid);
		}

		[Fact]
		public void Validation_reports_each_broken_rule_and_clears_it_when_fixed()
		{
			var p = Pessoa.New();
			Assert.False(p.IsValid);
			Assert.Contains(p.BrokenRulesCollection, r => r.PropertyName == "Nome");

			p.Nome = "Ana"; p.Cpf = "529.982.247-25"; p.Cnpj = "11.222.333/0001-81"; p.Documento = "11222333000181"; p.Idade = 30;
			Assert.True(p.IsValid, p.BrokenRulesCollection.ToString());

			p.Cpf = "529.982.247-26"; p.Cnpj = "11.222.333/0001-80"; p.Documento = "123"; p.Idade = 17; p.Limite = 1001; p.Nome = "Muito comprido";
			foreach (var property in new[] { "Cpf", "Cnpj", "Documento", "Idade", "Limite", "Nome" })
				Assert.Contains(p.BrokenRulesCollection, r => r.PropertyName == property);
			p.Idade = 100;
			Assert.Contains(p.BrokenRulesCollection, r => r.PropertyName == "Idade");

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
			var broken = Assert.Single(p.BrokenRulesCollection, r => r.PropertyName == "Apelido");
			Assert.Equal("Apelido igual ao nome", broken.ErrorMessage);
		}

		[Fact]
		public void CancelEdit_restores_the_values_and_ApplyEdit_keeps_them()
		{
			var p = Pessoa.Loaded();
			p.BeginEdit();
			p.Nome = "Bruno";
			p.Idade = 40;
			p.CancelEdit();
			Assert.Equal("Ana", p.Nome);
			Assert.Equal(30, p.Idade);

			p.BeginEdit();
			p.Nome = "Carla";
			p.ApplyEdit();
			p.BeginEdit();
			p.CancelEdit();
			Assert.Equal("Carla", p.Nome);
		}

		[Fact]
		public void New_Delete_and_IsSavable_follow_the_object_state()
		{
			var p = Pessoa.New();
			Assert.True(p.IsNew);
			Assert.True(p.IsDirty);
			Assert.False(p.IsSavable);
			p.Delete();
			Assert.False(p.IsDeleted);

			var loaded = Pessoa.Loaded();
			Assert.False(loaded.IsNew);
			Assert.False(loaded.IsDirty);
			Assert.False(loaded.IsSavable);
			loaded.Idade = 31;
			Assert.True(loaded.IsSavable);
			loaded.Delete();
			Assert.True(loaded.IsDeleted);
			Assert.True(loaded.IsDirty);
		}

		[Fact]
		public void Date_properties_take_text_dates_and_null()
		{
			var p = Pessoa.Loaded();
			var changed = 0;
			p.PropertyChanged += (s, e) => changed++;

			p.NascimentoTexto = "2001-02-03";
			Assert.Equal(new DateTime(2001, 2, 3), p.Nascimento.Date);
			p.NascimentoTexto = "  ";
			Assert.True(p.Nascimento == (string)null);

			p.Cadastro = new DateTime(2020, 5, 6, 7, 8, 9);
			Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), p.Cadastro);
			p.CadastroTexto = "2021-01-02";
			Assert.Equal(new DateTime(2021, 1, 2), p.Cadastro);
			p.Cadastro = null;
			Assert.Null(p.Cadastro);
			Assert.Throws<ArgumentException>(() => p.CadastroTexto = "not a date");

			Assert.True(changed >= 5);
			Assert.True(p.IsDirty);
		}

		[Fact]
		public void Clone_is_a_deep_copy()
		{
			var p = Pessoa.Loaded();
			var copy = p.Clone();
			copy.Nome = "Outra";
			Assert.Equal("Ana", p.Nome);
			Assert.Equal(p.Id, copy.Id);
			Assert.Equal(p, copy);
			Assert.Equal(p.GetHashCode(), copy.GetHashCode());
			Assert.False(copy.IsNew);
		}
	}
}
