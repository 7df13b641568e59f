using Csla;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Argumentos para regra customizada.
    /// </summary>
    public class RuleArgs
    {
        /// <summary>
        /// Obtém propriedade de validação.
        /// </summary>
        /// <value>Nome da propriedade vinculada a validação.</value>
        public String PropertyName { get; internal set; }

        /// <summary>
        /// Obtém nome de exibição da propriedade.
        /// </summary>
        /// <value>Nome de exibição da propriedade que consta nos atributos DisplayName ou campo.</value>
        public String DisplayName { get; internal set; }

        /// <summary>
        /// Obtém descrição da validação.
        /// </summary>
        /// <value>Descrição que consta no atributo da regra.</value>
        public String Description { get; set; }
    }

    /// <summary>
    /// Atributo utilizado em propriedades para definir se uma validação customizada.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class CustomRuleAttribute : ValidationAttribute
    {
        #region Private members
        /// <summary>
        /// Lista de métodos verificados como válidos.
        /// </summary>
        /// <remarks>Considera que método sempre será o mesmo, visto que a classe não será alterada com criação de novos atributos futuramente.</remarks>
        static HashSet<System.Reflection.MethodInfo> _methodValid = new HashSet<System.Reflection.MethodInfo>();
        #endregion

        /// <summary>
        /// Nome do método que contém micro regra de validação.
        /// </summary>
        public string MethodName { get; protected set; }

        /// <summary>
        /// methodName is the name of an instance method on the validated class. It may be public or
        /// non-public, and it is looked up when validation runs.
        /// </summary>
        public CustomRuleAttribute(string methodName)
        {
            // Armazena método a ser chamado na validação
            MethodName = methodName;
        }

        /// <summary>
        /// Finds the named method on the object being validated, checks its signature once, and
        /// invokes it. The return value decides success, and on failure the message is
        /// RuleArgs.Description.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Obtém nome do tipo da value para ser utilizado de representação na desrição de verificação de método.
            string typeName = "object";

            if (value != null)
            {
                typeName = value.GetType().Name;
            }

            // Localiza método ao objeto que será validado
            MethodInfo method = validationContext.ObjectType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(s => s.Name.Equals(MethodName));

            if(method == null)
            {
                // The placeholders used are {0}, {2} and {3}, which are matched to the later
                // arguments; the string shows the expected signature.
                throw new Exception(string.Format("Não foi possível encontrar o método de validação '{0}' aplicado na propriedade '{2}' da classe '{3}'. Crie o método de validação conforme abaixo:\r\nprivate bool {0}({1} value, RuleArgs e)", MethodName, typeName, validationContext.MemberName, validationContext.ObjectType.FullName));
            }

            // Valida estrutura do método (ocorre apenas uma vez por atributo que esteja relacionado com sua primeira execução)
            bool methodChecked;
            lock (_methodValid)
                methodChecked = _methodValid.Contains(method);

            if (!methodChecked)
            {                
                // Verifica se método de validação possui retorno booleano
                if(method.ReturnType != typeof(bool))
                {
                    throw new Exception(string.Format("O método de validação '{0}' da classe '{1}' deve possuir retorno do tipo booleano", MethodName, validationContext.ObjectType.FullName));
                }

                // Verifica se método de validação possui parâmetros
                var parameters = method.GetParameters();

                if (parameters == null)
                {
                    throw new Exception(string.Format("O método de validação '{0}' aplicado na propriedade '{2}' da classe '{3}' não possui parâmetros. Crie o método conforme abaixo:\r\nprivate bool {0}({1} value, RuleArgs e)", MethodName, typeName, validationContext.MemberName, validationContext.ObjectType.FullName));
                }

                // Verifica se parâmetro RuleArgs foi definido
                if (!parameters.Any(s => s.ParameterType == typeof(RuleArgs)))
                {
                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O método deve possuir um parâmetro do tipo RuleArgs", MethodName, validationContext.ObjectType.FullName));
                }

                // Método deve possuir entre 1 a 2 parâmetros
                if (parameters.Length > 2)
                {
                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O método não pode possuir mais de dois parâmetros.", MethodName, validationContext.ObjectType.FullName));
                }

                // Método possui dois parâmetros, verifica se o segundo é do tipo RuleArgs
                if (parameters.Length == 2 && parameters[1].ParameterType != typeof(RuleArgs))
                {
                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O segundo parâmetro deve ser do tipo RuleArgs", MethodName, validationContext.ObjectType.FullName));
                }

                // Método possui dois parâmetros, verifica se o primeiro corresponde ao mesmo tipo da propriedade.
                // Nota: Caso o parâmetro seja do tipo object, a verificação é ignorada, considerando que qualquer tipo pode ser passado para validação.
                if (parameters.Length == 2 && value != null && parameters[0].ParameterType != validationContext.ObjectType.GetProperty(validationContext.MemberName).PropertyType && parameters[0].ParameterType != typeof(object))
                {
                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O primeiro parâmetro deve possuir o mesmo tipo da propriedade vinculada", MethodName, validationContext.ObjectType.FullName));
                }

                // Método válido, adiciona na lista de métodos validados e nos atributos de aplicação
                lock (_methodValid)
                {
                    // Two threads may both have missed the method above and run the checks; adding
                    // the same method twice is harmless.
                    _methodValid.Add(method);
                }
            }

            // Invoca método atribuído no atributo
            List<object> methodParameters = new List<object>();

            // Caso método possua mais de um parâmetro, adiciona valor nos parâmetros
            if (method.GetParameters().Length == 2)
            {
                // The value comes before RuleArgs, which matches the order required by the checks
                // above.
                methodParameters.Add(value);
            }

            // Busca nome do campo
            String displayName = null;

            if (ErrorMessageResourceName != null && ErrorMessageResourceType == null)
            {
                displayName = ErrorMessageResourceName;
            }
            else
            {
                displayName = validationContext.DisplayName;
            }

            // Adiciona argumentos de regra
            RuleArgs arguments = new RuleArgs();
            arguments.PropertyName = validationContext.MemberName;
            arguments.DisplayName = displayName;
            // The rule method can change Description. The returned error message is whatever the
            // method leaves in it.
            arguments.Description = ErrorMessage;

            methodParameters.Add(arguments);

            // Invoca método contendo regra customizada.
            bool valid = (bool) method.Invoke(validationContext.ObjectInstance, methodParameters.ToArray());            

            if (valid)
            {
                return ValidationResult.Success;
            }

            return new ValidationResult(arguments.Description);
        }
    }
}
