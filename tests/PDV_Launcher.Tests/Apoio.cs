/*
 * Test helpers: each test gets its own throwaway folder, and a small loopback HTTP server serves
 * fixed bytes by path. Parallel test execution is turned off for the whole assembly.
 */
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Pasta temporária própria de cada teste, apagada no fim.</summary>
    internal sealed class PastaTemporaria : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID make the folder name unique per instance, for example
        /// PdvTeste_3f9a1c2b.
        /// </summary>
        public string Caminho { get; } = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "PdvTeste_" + Guid.NewGuid().ToString("N")[..8])).FullName;

        public string Em(params string[] partes) => Path.Combine(new[] { Caminho }.Concat(partes).ToArray());

        public void Dispose()
        {
            // Deletion errors, such as a file that is still open, are swallowed so cleanup never
            // fails a test.
            try { Directory.Delete(Caminho, true); } catch { }
        }
    }

    /// <summary>
    /// Servidor HTTP mínimo em loopback para os testes: entrega os bytes de cada caminho
    /// conhecido e 404 no resto.
    /// </summary>
    internal sealed class ServidorLocal : IDisposable
    {
        private readonly HttpListener _ouvinte = new();
        public string Base { get; }

        public ServidorLocal(Dictionary<string, byte[]> arquivos)
        {
            // Port 0 asks the OS for a free port. The probe is stopped only so that HttpListener
            // can bind that same port.
            var sonda = new TcpListener(IPAddress.Loopback, 0);
            sonda.Start();
            Base = $"http://127.0.0.1:{((IPEndPoint)sonda.LocalEndpoint).Port}/";
            sonda.Stop();

            _ouvinte.Prefixes.Add(Base);
            _ouvinte.Start();
            _ = Task.Run(async () =>
            {
                while (_ouvinte.IsListening)
                {
                    HttpListenerContext contexto;
                    try { contexto = await _ouvinte.GetContextAsync(); } catch { return; }
                    // The lookup uses only the URL path, so a query string does not change which
                    // bytes are served.
                    if (arquivos.TryGetValue(contexto.Request.Url!.AbsolutePath, out var bytes))
                        await contexto.Response.OutputStream.WriteAsync(bytes);
                    else
                        contexto.Response.StatusCode = 404;
                    contexto.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, and that ends the serving
        /// loop.
        /// </summary>
        public void Dispose() => _ouvinte.Close();
    }
}
