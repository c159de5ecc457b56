/*
 * Declares a method attribute, repeatable on the same method, that pairs one expected result with
 * the argument list for one case.
 */
using System;

namespace PDV_Launcher.Tests
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class AutoTesteAttribute : Attribute
    {
        public object ResultadoEsperado { get; }
        public object[] Parametros { get; }

        /// <summary>Sem argumento: o caso espera true.</summary>
        public AutoTesteAttribute() : this(true) { }

        /// <summary>
        /// The expected value comes first; any further arguments are collected into Parametros,
        /// which is an empty array when none are given.
        /// </summary>
        public AutoTesteAttribute(object resultadoEsperado, params object[] parametros)
        {
            ResultadoEsperado = resultadoEsperado;
            Parametros = parametros;
        }
    }
}
