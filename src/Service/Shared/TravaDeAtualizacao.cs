/*
 * Throttles launcher self-update attempts with a small JSON record of the target remote version,
 * the attempt count and when the next attempt is allowed. Avaliar reads the record through Ler and
 * discards it when the remote version changed. It answers Aguardar while the EsperaApos backoff is
 * still running, and otherwise increments the counter, saves it with Gravar and answers Tentar.
 * When saving or anything else fails, a random draw against ChanceSemRegistro decides between
 * trying now and deferring. Clock, log and draw can be injected through the constructor.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PDV_Launcher.Service.Shared
{
    public sealed class TravaDeAtualizacao
    {
        /// <summary>
        /// Chance of trying anyway when nothing can be recorded: a draw of 0.10 gives
        /// TentarSemRegistro, while 0.40 gives AdiadaSemRegistro.
        /// </summary>
        public const double ChanceSemRegistro = 0.25;
        public const string NomeDoArquivo = "launcher_update_trava.json";

        public static readonly TimeSpan EsperaMaxima = TimeSpan.FromHours(2d);

        private readonly string _caminho;
        private readonly Func<DateTime> _agoraUtc;
        private readonly Action<string> _log;
        private readonly Func<double> _sorteio;
        private readonly string _produto;

        /// <summary>
        /// Backoff after a given attempt number. Attempt 1 leaves no wait, so a failed first try
        /// can be repeated at the next opening; attempt 2 waits 10 min, 3 waits 30 min, 4 waits 1
        /// h, and 5 or more wait EsperaMaxima.
        /// </summary>
        public static TimeSpan EsperaApos(int tentativas)
        {
            if (tentativas <= 1) return TimeSpan.Zero;

            switch (tentativas)
            {
                case 2:
                    return TimeSpan.FromMinutes(10d);
                case 3:
                    return TimeSpan.FromMinutes(30d);
                case 4:
                    return TimeSpan.FromHours(1d);
                default:
                    return EsperaMaxima;
            }
        }

        /// <summary>
        /// Null arguments fall back to the real UTC clock, the launcher logger and Random.Shared;
        /// the product text only feeds the operator notice.
        /// </summary>
        public TravaDeAtualizacao(string caminhoDoArquivo, Func<DateTime> agoraUtc = null, Action<string> log = null, Func<double> sorteio = null, string produto = "O PDV")
        {
            _caminho = caminhoDoArquivo;
            _agoraUtc = agoraUtc ?? (() => DateTime.UtcNow);
            _log = log ?? (m => LauncherLogger.Log(m));
            _sorteio = sorteio ?? (() => Random.Shared.NextDouble());
            _produto = produto;
        }

        public static TravaDeAtualizacao Padrao()
        {
            // Uses PastaDoEstado, which stays in the per-user folder even when the launcher is
            // installed.
            return new TravaDeAtualizacao(Path.Combine(PastasDoLauncher.PastaDoEstado, NomeDoArquivo), null, null, null, "O PDV");
        }

        /// <summary>
        /// Trims and ignores case, so " 1.2 " matches "1.2"; null matches only null.
        /// </summary>
        private static bool Igual(string a, string b)
        {
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing file is not an error, and a failed delete is only logged, so callers never see
        /// an exception.
        /// </summary>
        public void Zerar(string motivo)
        {
            try
            {
                if (!File.Exists(_caminho)) return;
                File.Delete(_caminho);
                _log("[TravaUpdate] zerada: " + motivo);
            }
            catch (Exception ex)
            {
                _log("[TravaUpdate] nao consegui zerar o registro (" + ex.Message + "); segue.");
            }
        }

        public Resultado Avaliar(string versaoLocal, string versaoRemota)
        {
            try
            {
                DateTime agora = _agoraUtc();
                Estado estado = Ler(out bool ilegivel);

                // A positive count whose target differs from the local version means the last
                // recorded attempt did not leave the launcher on that version; this is only
                // logged.
                if (estado != null && estado.Tentativas > 0 && !Igual(estado.VersaoAlvo, versaoLocal))
                {
                    _log($"[TravaUpdate] tentativa anterior rumo a {estado.VersaoAlvo} ({estado.Tentativas}x, ultima {estado.UltimaTentativaUtc:u}) terminou sem trocar o launcher: local continua {versaoLocal}.");
                }

                // A new remote version discards the record, so the counter restarts at 1 and no
                // wait applies.
                if (estado != null && !Igual(estado.VersaoAlvo, versaoRemota))
                {
                    _log($"[TravaUpdate] versao remota mudou ({estado.VersaoAlvo} -> {versaoRemota}): nova publicacao, tenta ja, contador zerado.");
                    estado = null;
                }

                if (ilegivel)
                    _log("[TravaUpdate] registro ilegivel/corrompido: sera recriado.");

                if (estado != null)
                {
                    DateTime proximaLiberada = estado.ProximaTentativaUtc;
                    // EsperaApos never schedules more than two hours ahead, so a later stored time
                    // is treated as already due. For example, a record written while the clock was
                    // set a day ahead is not honoured.
                    if (proximaLiberada > agora + EsperaMaxima)
                    {
                        _log($"[TravaUpdate] data da proxima tentativa ({proximaLiberada:u}) esta alem de {EsperaMaxima.TotalHours:0} h no futuro (relogio alterado?): ignorada.");
                        proximaLiberada = agora;
                    }

                    if (agora < proximaLiberada)
                    {
                        string aguardando = $"aguardando: local {versaoLocal}, remota {versaoRemota}, {estado.Tentativas} tentativa(s), proxima liberada em {proximaLiberada:u} (daqui a {(proximaLiberada - agora).TotalMinutes:0} min). O produto abre normalmente.";
                        _log("[TravaUpdate] " + aguardando);
                        return new Resultado
                        {
                            Decisao = Decisao.Aguardar,
                            Tentativas = estado.Tentativas,
                            Motivo = aguardando,
                            ProximaTentativaUtc = proximaLiberada,
                            Produto = _produto
                        };
                    }
                }

                // Example: a record with 2 attempts whose wait has passed becomes 3, and the
                // following attempt is allowed 30 min from now.
                int tentativas = (estado?.Tentativas ?? 0) + 1;
                // Incrementing int.MaxValue wraps to a negative number; clamping keeps the count
                // non-negative so Ler still accepts the record.
                if (tentativas < 0) tentativas = int.MaxValue - 1;

                DateTime proxima = agora + EsperaApos(tentativas);
                // The target is stored trimmed; a null versaoRemota throws at Trim and ends in the
                // outer catch's draw.
                Estado novo = new Estado
                {
                    VersaoAlvo = versaoRemota.Trim(),
                    Tentativas = tentativas,
                    UltimaTentativaUtc = agora,
                    ProximaTentativaUtc = proxima
                };

                try
                {
                    // The attempt is counted before the caller tries, so it stays counted whatever
                    // the update's outcome.
                    Gravar(novo);
                }
                catch (Exception ex)
                {
                    double sorteio = _sorteio();
                    bool tentaAgora = sorteio < ChanceSemRegistro;
                    string semRegistro = $"nao consegui registrar a tentativa em '{_caminho}' ({ex.GetType().Name}: {ex.Message}); sem data para espacar, sorteio {sorteio:0.00} {(tentaAgora ? "<" : ">=")} {ChanceSemRegistro:0.00}: {(tentaAgora ? "tento nesta abertura" : "tento numa proxima abertura")}. local {versaoLocal}, remota {versaoRemota}.";
                    _log("[TravaUpdate] " + semRegistro);
                    // Tentativas reports the previous count, not the incremented one, and 0 when
                    // the record was discarded; ProximaTentativaUtc stays null.
                    return new Resultado
                    {
                        Decisao = tentaAgora ? Decisao.TentarSemRegistro : Decisao.AdiadaSemRegistro,
                        Tentativas = estado?.Tentativas ?? 0,
                        Motivo = semRegistro,
                        Produto = _produto
                    };
                }

                _log($"[TravaUpdate] tentativa {tentativas} registrada: local {versaoLocal} -> remota {versaoRemota}; depois dela a proxima so em {proxima:u} (espera {EsperaApos(tentativas).TotalMinutes:0} min).");
                return new Resultado
                {
                    Decisao = Decisao.Tentar,
                    Tentativas = tentativas,
                    Motivo = "tentativa registrada",
                    ProximaTentativaUtc = proxima,
                    Produto = _produto
                };
            }
            catch (Exception ex)
            {
                // Same draw as a failed save, but nothing was counted, and Tentativas stays 0.
                double sorteio = _sorteio();
                bool tentaAgora = sorteio < ChanceSemRegistro;
                string falha = $"falha inesperada na trava ({ex.GetType().Name}: {ex.Message}); sorteio {sorteio:0.00}: {(tentaAgora ? "tento nesta abertura" : "tento numa proxima abertura")}.";
                _log("[TravaUpdate] " + falha);
                return new Resultado
                {
                    Decisao = tentaAgora ? Decisao.TentarSemRegistro : Decisao.AdiadaSemRegistro,
                    Motivo = falha,
                    Produto = _produto
                };
            }
        }

        /// <summary>
        /// Returns null with ilegivel false when the file is absent. It returns null with ilegivel
        /// true when the file cannot be read or parsed, lacks a target version, or holds a negative
        /// count.
        /// </summary>
        private Estado Ler(out bool ilegivel)
        {
            ilegivel = false;
            if (!File.Exists(_caminho)) return null;

            try
            {
                Estado estado = JsonSerializer.Deserialize<Estado>(File.ReadAllText(_caminho));
                if (estado == null || string.IsNullOrWhiteSpace(estado.VersaoAlvo) || estado.Tentativas < 0)
                {
                    ilegivel = true;
                    return null;
                }
                return estado;
            }
            catch
            {
                ilegivel = true;
                return null;
            }
        }

        private void Gravar(Estado estado)
        {
            string pasta = Path.GetDirectoryName(_caminho);
            if (!string.IsNullOrEmpty(pasta))
                Directory.CreateDirectory(pasta);

            // Writing to a sibling .tmp file and then moving it over the record replaces the
            // record whole, so a failed write leaves the previous record in place.
            string temporario = _caminho + ".tmp";
            try
            {
                File.WriteAllText(temporario, JsonSerializer.Serialize(estado));
                File.Move(temporario, _caminho, true);
            }
            catch
            {
                try
                {
                    File.Delete(temporario);
                }
                catch
                {
                }
                // Rethrown so that Avaliar's inner catch falls back to the random draw.
                throw;
            }
        }

        public sealed class Resultado
        {
            public Decisao Decisao { get; init; }

            public int Tentativas { get; init; }

            public DateTime? ProximaTentativaUtc { get; init; }

            public bool PodeAtualizar
            {
                get { return Decisao == Decisao.Tentar || Decisao == Decisao.TentarSemRegistro; }
            }

            /// <summary>
            /// Gives operator text only when an update is held back. Aguardar shows the next
            /// allowed time in local hours and minutes, and AdiadaSemRegistro points to the next
            /// opening; both try decisions give null.
            /// </summary>
            public string AvisoParaOperador
            {
                get
                {
                    switch (Decisao)
                    {
                        case Decisao.Aguardar:
                            if (!ProximaTentativaUtc.HasValue)
                                return null;
                            return $"Atualização do launcher não concluída — nova tentativa às {ProximaTentativaUtc.Value.ToLocalTime():HH:mm}. {Produto} abre normalmente.";
                        case Decisao.AdiadaSemRegistro:
                            return "Atualização do launcher não concluída — vai tentar de novo na próxima abertura. " + Produto + " abre normalmente.";
                        default:
                            return null;
                    }
                }
            }

            public string Motivo { get; init; } = "";

            public string Produto { get; init; } = "O PDV";
        }

        /// <summary>
        /// Persisted as JSON under these property names; Ler rejects an instance with a blank
        /// VersaoAlvo or a negative Tentativas.
        /// </summary>
        private sealed class Estado
        {
            public int Tentativas { get; set; }

            public DateTime UltimaTentativaUtc { get; set; }

            public DateTime ProximaTentativaUtc { get; set; }

            public string VersaoAlvo { get; set; } = "";
        }

        public enum Decisao
        {
            Tentar = 0,
            Aguardar = 1,
            TentarSemRegistro = 2,
            AdiadaSemRegistro = 3,
        }
    }
}
