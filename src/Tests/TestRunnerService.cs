/*
 * Runs the --test-mode battery by reflection. Every method in this assembly marked with AutoTeste
 * is invoked once per attribute, using that attribute's Parametros, and its return value (awaited
 * if it is a task) is compared with ResultadoEsperado. One console line is printed per case, and
 * the battery reports success only when no case failed or threw.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace PDV_Launcher.Tests
{
    /// <summary>
    /// Bateria do --test-mode: roda, como um caso cada, todo [AutoTeste] dos métodos deste
    /// assembly e compara o retorno com o ResultadoEsperado.
    /// </summary>
    public static class TestRunnerService
    {
        public static async Task<bool> ExecutarBateriaDeTestes()
        {
            int aprovados = 0, reprovados = 0;
            // DeclaredOnly keeps a method from being listed again under each subclass, while
            // NonPublic and Instance let private and instance test methods be found.
            const BindingFlags Todos = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

            // Sorting by declaring type and then by name gives the same output order on every run,
            // because reflection does not promise an order.
            var metodos = typeof(TestRunnerService).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(Todos))
                .Where(m => m.IsDefined(typeof(AutoTesteAttribute)))
                .OrderBy(m => m.DeclaringType!.FullName).ThenBy(m => m.Name);

            foreach (var metodo in metodos)
            {
                foreach (var caso in metodo.GetCustomAttributes<AutoTesteAttribute>())
                {
                    string nome = $"{metodo.DeclaringType!.Name}.{metodo.Name}"
                                  + (caso.Parametros.Length > 0 ? $"({string.Join(", ", caso.Parametros)})" : "");
                    try
                    {
                        // Instance methods need a parameterless constructor. If creating the
                        // instance fails, the catch below counts the case as failed.
                        object? instancia = metodo.IsStatic ? null : Activator.CreateInstance(metodo.DeclaringType!);
                        object? retorno = metodo.Invoke(instancia, caso.Parametros);
                        if (retorno is Task tarefa)
                        {
                            await tarefa;
                            // For Task<T> the value is read from Result after the await. A plain
                            // Task yields null, so such a case passes only when ResultadoEsperado
                            // is null.
                            retorno = metodo.ReturnType.IsGenericType ? metodo.ReturnType.GetProperty("Result")!.GetValue(tarefa) : null;
                        }

                        // The static object.Equals compares boxed values, so the types must match:
                        // a returned 3 (int) does not equal an expected 3L.
                        if (Equals(retorno, caso.ResultadoEsperado))
                        {
                            aprovados++;
                            Console.WriteLine($"✅ {nome}");
                        }
                        else
                        {
                            reprovados++;
                            Console.WriteLine($"❌ {nome}: esperado '{caso.ResultadoEsperado}', obtido '{retorno}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        reprovados++;
                        // Invoke wraps the test's own exception in TargetInvocationException, and
                        // unwrapping it prints the real cause.
                        var causa = ex is TargetInvocationException { InnerException: { } interna } ? interna : ex;
                        Console.WriteLine($"💥 {nome}: {causa.GetType().Name}: {causa.Message}");
                    }
                }
            }

            Console.WriteLine($"\nBateria: {aprovados} aprovado(s), {reprovados} reprovado(s).");
            return reprovados == 0;
        }
    }
}
