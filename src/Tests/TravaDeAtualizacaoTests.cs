/*
 * Self-tests for TravaDeAtualizacao, which decides whether the launcher may try an update now and
 * keeps the attempt count in a JSON file. Montar builds a Cenario whose clock, log sink and random
 * draw are fields read through lambdas on every call, so a test moves time or fixes the draw just
 * by assigning Agora or Sorteio between Avaliar calls. Tests call Avaliar repeatedly and check
 * PodeAtualizar, Tentativas, Decisao, ProximaTentativaUtc, the operator message and the log; Zerar
 * removes the record. Each test returns false on the first failed check, and Limpar deletes the
 * folder in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Tests
{
    public class TravaDeAtualizacaoTests
    {
        /// <summary>
        /// Fixed version pair used by most tests; repeated calls with the same pair build on one
        /// attempt count, while a new second argument starts a fresh count (see
        /// VersaoRemotaNovaTentaNaHoraEZeraOContador).
        /// </summary>
        private const string Alvo = "1.0.73.0";
        private const string Remota = "1.0.62.0";

        /// <summary>
        /// Mutable state shared with the lambdas handed to TravaDeAtualizacao, which read the
        /// current values on each call.
        /// </summary>
        private sealed class Cenario
        {
            public string Pasta = "";
            public string Arquivo = "";
            /// <summary>
            /// A fixed UTC instant instead of the real clock, so the waits checked below are exact
            /// differences.
            /// </summary>
            public DateTime Agora = new DateTime(2026, 10, 7, 12, 0, 0, DateTimeKind.Utc);
            public List<string> Log = new List<string>();
            /// <summary>
            /// The default draw lies on the postponing side when no record can be kept: in the
            /// read-only test 0.9 gives AdiadaSemRegistro and 0.1 gives TentarSemRegistro.
            /// </summary>
            public double Sorteio = 0.9;
            /// <summary>
            /// Set in Montar right after construction, since the lambdas need the Cenario instance
            /// to exist before the trava is built.
            /// </summary>
            public TravaDeAtualizacao Trava = null!;
        }

        private static Cenario Montar()
        {
            var cenario = new Cenario();
            cenario.Pasta = Path.Combine(Path.GetTempPath(), "TravaTeste_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(cenario.Pasta);
            cenario.Arquivo = Path.Combine(cenario.Pasta, "launcher_update_trava.json");
            // The closures capture cenario itself, not copies of its fields, so later changes to
            // Agora and Sorteio reach the trava; "O PDV" opens the message's closing sentence, as
            // AvisoDizOHorarioLocalDaProximaTentativa shows.
            cenario.Trava = new TravaDeAtualizacao(cenario.Arquivo, () => cenario.Agora, m => cenario.Log.Add(m), () => cenario.Sorteio, "O PDV");
            return cenario;
        }

        private static void Limpar(Cenario cenario)
        {
            try
            {
                // A file left ReadOnly by the permission test would make the recursive delete
                // fail.
                if (File.Exists(cenario.Arquivo)) File.SetAttributes(cenario.Arquivo, FileAttributes.Normal);
                Directory.Delete(cenario.Pasta, true);
            }
            catch { }
        }

        [AutoTeste]
        public bool EscalaDeEsperaNuncaDesiste()
        {
            var cenario = Montar();
            try
            {
                // Expected minutes from each allowed attempt to the next once the first two have
                // gone through; the repeated 120s show the wait caps at two hours instead of
                // stopping.
                int[] escalaMinutos = { 10, 30, 60, 120, 120, 120 };
                // The first two calls are allowed at once, counting 1 and 2, with no time passing
                // between them.
                var primeira = cenario.Trava.Avaliar(Alvo, Remota);
                if (!primeira.PodeAtualizar || primeira.Tentativas != 1) return false;
                var segunda = cenario.Trava.Avaliar(Alvo, Remota);
                if (!segunda.PodeAtualizar || segunda.Tentativas != 2) return false;

                DateTime ultimaTentativa = cenario.Agora;
                foreach (int minutos in escalaMinutos)
                {
                    // Twelve seconds after an allowed attempt, the call must be held with Aguardar
                    // and a message giving the next time.
                    cenario.Agora = cenario.Agora.AddSeconds(12);
                    var espera = cenario.Trava.Avaliar(Alvo, Remota);
                    if (espera.PodeAtualizar || espera.Decisao != TravaDeAtualizacao.Decisao.Aguardar) return false;
                    if (espera.AvisoParaOperador == null || !espera.AvisoParaOperador.Contains("nova tentativa às")) return false;
                    // The gap is measured from the last allowed attempt: 10 minutes after the
                    // second, then 30 after the third, and so on.
                    if (espera.ProximaTentativaUtc!.Value - ultimaTentativa != TimeSpan.FromMinutes(minutos)) return false;

                    // Arriving exactly at ProximaTentativaUtc must be allowed, so the boundary is
                    // inclusive.
                    cenario.Agora = espera.ProximaTentativaUtc.Value;
                    var liberada = cenario.Trava.Avaliar(Alvo, Remota);
                    if (!liberada.PodeAtualizar) return false;
                    ultimaTentativa = cenario.Agora;
                }
                return true;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool DepoisDeMuitasTentativasAindaTentaACada2Horas()
        {
            var cenario = Montar();
            try
            {
                int liberadas = 0;
                // 864 calls five minutes apart cover 72 hours; after the 10/30/60-minute steps
                // attempts come every two hours, which puts the allowed count in the 30–45 band
                // checked below.
                for (int i = 0; i < 864; i++)
                {
                    if (cenario.Trava.Avaliar(Alvo, Remota).PodeAtualizar) liberadas++;
                    cenario.Agora = cenario.Agora.AddMinutes(5);
                }
                // One more call, then 2h01 later another must pass, so the two-hour cadence still
                // holds after dozens of attempts.
                cenario.Trava.Avaliar(Alvo, Remota);
                cenario.Agora = cenario.Agora.AddHours(2).AddMinutes(1);
                var depoisDeDuasHoras = cenario.Trava.Avaliar(Alvo, Remota);
                return liberadas >= 30 && liberadas <= 45 && depoisDeDuasHoras.PodeAtualizar;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool VersaoRemotaNovaTentaNaHoraEZeraOContador()
        {
            var cenario = Montar();
            try
            {
                cenario.Trava.Avaliar(Alvo, Remota);
                cenario.Trava.Avaliar(Alvo, Remota);
                // A third call with the same pair right away falls into the first wait.
                bool bloqueouAntiga = !cenario.Trava.Avaliar(Alvo, Remota).PodeAtualizar;
                // A new second argument starts a new count at 1 and gets the two immediate
                // attempts again, without serving the pending wait.
                var primeira = cenario.Trava.Avaliar(Alvo, "1.0.63.0");
                var segunda = cenario.Trava.Avaliar(Alvo, "1.0.63.0");
                var terceira = cenario.Trava.Avaliar(Alvo, "1.0.63.0");
                return bloqueouAntiga && primeira.PodeAtualizar && primeira.Tentativas == 1
                    && segunda.PodeAtualizar && segunda.Tentativas == 2 && !terceira.PodeAtualizar;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool VersaoLocalPassandoABaterZeraARegistro()
        {
            var cenario = Montar();
            try
            {
                // One evaluation is enough to write the record file, checked next.
                cenario.Trava.Avaliar(Alvo, "1.0.74.0");
                bool gravou = File.Exists(cenario.Arquivo);
                // Zerar deletes the file; the call after it with another pair starts again at
                // attempt 1.
                cenario.Trava.Zerar("local passou a bater");
                bool apagou = !File.Exists(cenario.Arquivo);
                var nova = cenario.Trava.Avaliar("1.0.74.0", "1.0.75.0");
                return gravou & apagou && nova.PodeAtualizar && nova.Tentativas == 1;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool RelogioQueVoltouNaoCongelaATentativa()
        {
            var cenario = Montar();
            try
            {
                // Six attempts three hours apart leave the record at a late time; moving the clock
                // back ten days puts that record days ahead, and Avaliar must still allow the
                // attempt instead of waiting until then.
                for (int i = 0; i < 6; i++)
                {
                    cenario.Trava.Avaliar(Alvo, Remota);
                    cenario.Agora = cenario.Agora.AddHours(3);
                }
                cenario.Agora = cenario.Agora.AddDays(-10);
                return cenario.Trava.Avaliar(Alvo, Remota).PodeAtualizar;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool ArquivoSemPermissaoDeEscritaNaoLacaENaoBloqueiaParaSempre()
        {
            var cenario = Montar();
            try
            {
                cenario.Trava.Avaliar(Alvo, Remota);
                // After one recorded attempt the file is made read-only, so later saves fail.
                File.SetAttributes(cenario.Arquivo, FileAttributes.ReadOnly);
                cenario.Agora = cenario.Agora.AddHours(3);

                // With no writable record the injected draw decides: 0.9 postpones with a message
                // shown to the operator, 0.1 tries.
                cenario.Sorteio = 0.9;
                var adiada = cenario.Trava.Avaliar(Alvo, Remota);
                cenario.Sorteio = 0.1;
                var tentada = cenario.Trava.Avaliar(Alvo, Remota);

                int liberadas = 0;
                // Seed 7 makes the 1000 draws repeatable; the 180–320 band centres on about one
                // attempt in four (the threshold lives in TravaDeAtualizacao).
                var sorteio = new Random(7);
                for (int i = 0; i < 1000; i++)
                {
                    cenario.Sorteio = sorteio.NextDouble();
                    if (cenario.Trava.Avaliar(Alvo, Remota).PodeAtualizar) liberadas++;
                }

                return !adiada.PodeAtualizar && adiada.Decisao == TravaDeAtualizacao.Decisao.AdiadaSemRegistro
                    && adiada.AvisoParaOperador != null
                    && tentada.PodeAtualizar && tentada.Decisao == TravaDeAtualizacao.Decisao.TentarSemRegistro
                    && liberadas > 180 && liberadas < 320;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool PastaDoArquivoImpossivelDeCriarNaoLancaENaoBloqueia()
        {
            var cenario = Montar();
            try
            {
                // A regular file named "bloqueio" sits where a folder would have to be created, so
                // the record path under it can never exist; Avaliar must still decide by the draw
                // rather than throw.
                string bloqueio = Path.Combine(cenario.Pasta, "bloqueio");
                File.WriteAllText(bloqueio, "x");
                cenario.Sorteio = 0.1;
                var trava = new TravaDeAtualizacao(Path.Combine(bloqueio, "x", "launcher_update_trava.json"),
                    () => cenario.Agora, m => cenario.Log.Add(m), () => cenario.Sorteio, "O PDV");

                var tentada = trava.Avaliar(Alvo, Remota);
                cenario.Sorteio = 0.9;
                var adiada = trava.Avaliar(Alvo, Remota);

                return tentada.PodeAtualizar && tentada.Decisao == TravaDeAtualizacao.Decisao.TentarSemRegistro
                    && !adiada.PodeAtualizar && adiada.Decisao == TravaDeAtualizacao.Decisao.AdiadaSemRegistro;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool RegistroCorrompidoERecriadoEContaComoPrimeiraTentativa()
        {
            var cenario = Montar();
            try
            {
                // Unreadable JSON is dropped: the next call counts as attempt 1, the second is
                // allowed and the third waits, as with a fresh record.
                File.WriteAllText(cenario.Arquivo, "{ isto nao e json");
                var primeira = cenario.Trava.Avaliar(Alvo, Remota);
                var segunda = cenario.Trava.Avaliar(Alvo, Remota);
                var terceira = cenario.Trava.Avaliar(Alvo, Remota);
                return primeira.PodeAtualizar && primeira.Tentativas == 1 && segunda.PodeAtualizar && !terceira.PodeAtualizar;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool RegistroNoFormatoAntigoNaoBloqueia()
        {
            var cenario = Montar();
            try
            {
                // Record with only VersaoAlvo, Tentativas and UltimaTentativaUtc, one minute
                // before the scenario clock; the count carries on to 3 and the attempt is allowed,
                // whereas in EscalaDeEsperaNuncaDesiste a third attempt one minute after the
                // second would still be waiting.
                File.WriteAllText(cenario.Arquivo, "{\"VersaoAlvo\":\"1.0.62.0\",\"Tentativas\":2,\"UltimaTentativaUtc\":\"2026-10-07T11:59:00Z\"}");
                var resultado = cenario.Trava.Avaliar(Alvo, Remota);
                return resultado.PodeAtualizar && resultado.Tentativas == 3;
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool TentativaQueNaoTrocouOExeApareceNoLog()
        {
            var cenario = Montar();
            try
            {
                cenario.Trava.Avaliar(Alvo, Remota);
                cenario.Trava.Avaliar(Alvo, Remota);
                // A second attempt on the same pair means the first did not replace the launcher;
                // the log line must name both versions.
                return cenario.Log.Exists(l => l.Contains("terminou sem trocar o launcher")
                    && l.Contains("1.0.62.0") && l.Contains("1.0.73.0"));
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool ZerarSemRegistroENaoLanca()
        {
            var cenario = Montar();
            try
            {
                // With no file present, Zerar must not throw and must not leave a file behind.
                cenario.Trava.Zerar("nada");
                return !File.Exists(cenario.Arquivo);
            }
            finally
            {
                Limpar(cenario);
            }
        }

        [AutoTeste]
        public bool AvisoDizOHorarioLocalDaProximaTentativa()
        {
            var cenario = Montar();
            try
            {
                cenario.Trava.Avaliar(Alvo, Remota);
                var segunda = cenario.Trava.Avaliar(Alvo, Remota);
                var espera = cenario.Trava.Avaliar(Alvo, Remota);
                // The message gives, in local time as HH:mm, the next attempt set by the second
                // call; the full text is compared, so any rewording breaks the test.
                string horario = segunda.ProximaTentativaUtc!.Value.ToLocalTime().ToString("HH:mm");
                return espera.AvisoParaOperador == "Atualização do launcher não concluída — nova tentativa às " + horario + ". O PDV abre normalmente.";
            }
            finally
            {
                Limpar(cenario);
            }
        }
    }
}
