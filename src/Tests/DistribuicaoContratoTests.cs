using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Launcher;
using PDV_Launcher.Service.PDV;

namespace PDV_Launcher.Tests
{
    /// <summary>
    /// Contrato do Manifesto devolvido pela API de atualização.
    ///
    /// O campo <c>manifesto</c> pode chegar como objeto único, como lista ou como
    /// envelope (<c>{ Files: [ … ] }</c>), e todos precisam virar um
    /// <c>List&lt;ManifestoArquivo&gt;</c> populado. Estes testes usam <b>o JSON
    /// que a API realmente mandou</b>, colado abaixo, e fazem a lista percorrer o
    /// campo até o fim.
    /// </summary>
    public class DistribuicaoContratoTests
    {
        /// <summary>
        /// Case-insensitive matching lets the PascalCase keys "Name", "Sha256" and "Files" in these
        /// bodies bind to properties whose declared names may differ in case.
        /// </summary>
        private static readonly JsonSerializerOptions _opcoes = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        // Resposta real, gerada por
        // POST .../softwares/pdv/v1/atualizacao  Body: { "versao": "0.0.0.0" }
        private const string CorpoRealObjetoUnico =
            "{\"sucesso\":true,\"atualizar\":true,\"versao\":\"1.0.3.0\",\"url_download\":\"https://exemplo-redigido/launcher_v1.0.3-rc.zip\",\"expira_em\":\"2026-10-06T17:02:30Z\",\"checksum_zip\":\"26001B34A8D7DEE98CED1E25A69523F236827BADC5D9BBC819BA56041CEDD493\",\"manifesto\":{\"Sha256\":\"4EBD4B260992207F7CE4F1F122FCF1A82199D1A41952E828CB12717F58F78249\",\"Name\":\"Comanda_Launcher.exe\"}}";

        // Resposta real, com um componente de verdade (o PDV Comanda).
        private const string CorpoRealArray =
            "{\"sucesso\":true,\"atualizar\":true,\"versao\":\"1.0.22\",\"url_download\":\"https://exemplo-redigido/app.zip\",\"expira_em\":\"2026-10-06T17:04:02Z\",\"checksum_zip\":\"E946081A0026BF4033A3D9C7D87F47F237A9CB109E7EFFD55E009CC470C649C1\",\"manifesto\":[{\"Sha256\":\"3FD907CE1CE091289C981BBE858C6CEB027BF987F802485F72ADCDBFAB0954D2\",\"Name\":\"Accessibility.dll\"},{\"Sha256\":\"BC233572D7702EC8D8763C143EC62687C38ABC3AAD26336FB45C26657BF3A5E7\",\"Name\":\"clretwrc.dll\"},{\"Sha256\":\"B09898E142791EA3B96FD1B432D0E5C8AD51C81CD99B608ACCD2981E78A93CDF\",\"Name\":\"clrgc.dll\"}]}";

        // A outra metade do contrato: Manifesto pode vir vazio. Aqui ele chegou
        // como <c>[]</c>, e sem o campo "expira_em".
        private const string CorpoRealArrayVazio =
            "{\"sucesso\":true,\"atualizar\":true,\"versao\":\"1.0.0.0\",\"url_download\":\"https://exemplo-redigido/updater.zip\",\"checksum_zip\":\"737213F5CA7ADE980F13E8FC7AEB98764E67C14F4AA4591E1CB815659D727958\",\"manifesto\":[]}";

        [AutoTeste(true)]
        public bool TesteManifestoObjetoUnicoChegaPopulado()
        {
            // The single-object form must be turned into a one-item list, so a null or empty list
            // here means that shape was dropped rather than read.
            var dados = JsonSerializer.Deserialize<AtualizacaoResponse>(CorpoRealObjetoUnico, _opcoes);

            if (dados is null) { Log("resposta não desserializou"); return false; }
            if (dados.Versao != "1.0.3.0") { Log($"versao inesperada: {dados.Versao}"); return false; }
            if (dados.Manifesto is null) { Log("manifesto veio null"); return false; }
            if (dados.Manifesto.Count != 1) { Log($"esperava 1 arquivo, veio {dados.Manifesto.Count}"); return false; }

            var arq = dados.Manifesto[0];
            // A SHA-256 written in hex is exactly 64 characters, so any other length means the
            // hash was cut short or not read.
            if (string.IsNullOrWhiteSpace(arq.Arquivo) || arq.Sha256.Length != 64)
            {
                Log($"entrada incompleta: nome='{arq.Arquivo}' hash='{arq.Sha256}'");
                return false;
            }

            Log($"OK — 1 arquivo, nome='{arq.Arquivo}', hash={arq.Sha256}");
            return true;
        }

        [AutoTeste(true)]
        public bool TesteManifestoArrayChegaPopulado()
        {
            var dados = JsonSerializer.Deserialize<AtualizacaoResponse>(CorpoRealArray, _opcoes);

            // The null-conditional covers both a failed parse and a missing list, so one check
            // guards the Count read below.
            if (dados?.Manifesto is null) { Log("manifesto veio null"); return false; }
            if (dados.Manifesto.Count != 3) { Log($"esperava 3 arquivos, veio {dados.Manifesto.Count}"); return false; }

            foreach (var arq in dados.Manifesto)
            {
                // Every entry is checked, not just the first, so a parse that fills only part of
                // the array still fails.
                if (string.IsNullOrWhiteSpace(arq.Arquivo) || string.IsNullOrWhiteSpace(arq.Sha256))
                {
                    Log($"entrada em branco detectada: nome='{arq.Arquivo}' hash='{arq.Sha256}'");
                    return false;
                }
            }

            Log($"OK — {dados.Manifesto.Count} arquivos, todos com nome e hash: {string.Join(", ", dados.Manifesto.ConvertAll(m => m.Arquivo))}");
            return true;
        }

        // Servidor legado pode mandar o envelope do formato interno em vez do
        // formato plano que a API de distribuição entrega.
        [AutoTeste(true)]
        public bool TesteManifestoEnvelopeFilesEhDesembrulhado()
        {
            // Built inline because no real body of this shape is pasted above; the short "AA"/"BB"
            // hashes are enough, since only the unwrapping is being tested.
            var json = "{\"atualizar\":true,\"versao\":\"9.9.9\",\"url_download\":\"https://exemplo-redigido/x.zip\"," +
                       "\"manifesto\":{\"Files\":[{\"Name\":\"a.dll\",\"Sha256\":\"AA\"},{\"Name\":\"b.dll\",\"Sha256\":\"BB\"}]}}";

            var dados = JsonSerializer.Deserialize<AtualizacaoResponse>(json, _opcoes);

            // A count of 2 shows the entries came out of Files; a wrapper read as one blank entry
            // would give 1.
            if (dados?.Manifesto is null || dados.Manifesto.Count != 2)
            {
                Log($"esperava 2 arquivos desembrulhados de Files, veio {dados?.Manifesto?.Count.ToString() ?? "null"}");
                return false;
            }
            Log($"OK — envelope Files desembrulhado: {dados.Manifesto[0].Arquivo}, {dados.Manifesto[1].Arquivo}");
            return true;
        }

        // Coluna VAZIA: o campo vem, mas sem um único item. A integridade tem que
        // reprovar — e não passar batido como "integra" por lista ausente.
        [AutoTeste(true)]
        public async Task<bool> TesteManifestoVazioNaoAprovaIntegridade()
        {
            // This body has no "expira_em", so the same parse also shows that the field can be
            // absent.
            var dados = JsonSerializer.Deserialize<AtualizacaoResponse>(CorpoRealArrayVazio, _opcoes);

            // An empty array must come through as an empty list, not as null, so later code can
            // tell "declared nothing" apart from "field missing".
            if (dados?.Manifesto is null) { Log("esperava lista vazia, veio null"); return false; }
            if (dados.Manifesto.Count != 0) { Log($"esperava lista vazia, veio {dados.Manifesto.Count}"); return false; }

            // Any folder works here because with no entries no file is ever opened; the outcome
            // depends only on how an empty list is treated.
            var vazio = await IntegrityService.ValidarArquivosPeloManifestoAsync(
                Path.GetTempPath(),
                ConverterParaManifestoLocal(dados.Manifesto));

            // Passing here would mean an update with no declared files counts as verified.
            if (vazio.IsSuccess) { Log("FALHA GRAVE: manifesto vazio APROVOU a integridade"); return false; }

            Log($"OK — lista vazia desserializa sem erro e a integridade REPROVA: {vazio.Report.Trim()}");
            return true;
        }

        // O outro lado da coluna: JSON ilegível tem que estourar, e não cair no
        // "sem manifesto → integro".
        [AutoTeste(true)]
        public bool TesteManifestoIlegivelEstouraEmVezDeFicarEmBranco()
        {
            // Manifesto como NOME DE ARQUIVO em vez de lista.
            if (!EstouraJson("{\"atualizar\":true,\"manifesto\":\"manifest.json\"}", out var caso1)) return false;
            // An entry with a name but no Sha256 must be rejected by the parser itself instead of
            // yielding a blank hash.
            if (!EstouraJson("{\"atualizar\":true,\"manifesto\":[{\"Name\":\"a.dll\"}]}", out var caso2)) return false;
            // An object with neither the file fields nor a Files wrapper must also throw, not turn
            // into an empty list.
            if (!EstouraJson("{\"atualizar\":true,\"manifesto\":{\"qualquer\":1}}", out var caso3)) return false;

            Log($"OK — os três manifestos ilegíveis estouraram:\n       (a) {caso1}\n       (b) {caso2}\n       (c) {caso3}");
            return true;
        }

        // Um contrato torto não pode cair na arquitetura de retry de falha de
        // rede nem mandar o usuário verificar a internet.
        [AutoTeste(true)]
        public bool TesteFalhaDeContratoNaoEhClassificadaComoSemConexao()
        {
            JsonException excecao;
            try
            {
                JsonSerializer.Deserialize<AtualizacaoResponse>(
                    "{\"atualizar\":true,\"manifesto\":\"manifest.json\"}", _opcoes);
                Log("esperava JsonException e não veio nenhuma");
                return false;
            }
            catch (JsonException ex)
            {
                excecao = ex;
            }

            // Feeds the parse failure straight to the network classifier, the same path a real
            // request error would take.
            var (causa, detalhe) = DistribuicaoApiService.DiagnosticarExcecaoDeRede(
                "atualizacao",
                "https://api.galdelia.example/app/softwares/pdv/v1/atualizacao",
                excecao);

            // This check alone would be enough, but the list below names the causes that matter so
            // the log explains what went wrong.
            if (causa != CausaFalhaDistribuicao.RespostaInesperada)
            {
                Log($"FALHA: classificou como {causa}, esperado RespostaInesperada");
                return false;
            }
            if (causa == CausaFalhaDistribuicao.SemConexao ||
                causa == CausaFalhaDistribuicao.FalhaDns ||
                causa == CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout)
            {
                // Estas três caem no retry de falha transitória.
                Log($"FALHA: {causa} entraria no retry de falha transitória");
                return false;
            }

            var mensagem = DistribuicaoApiService.MensagemAmigavel(causa);
            // Compared without regard to case so a change in capitalization of the text does not
            // hide the wording.
            if (mensagem.Contains("Verifique a conexão com a internet", StringComparison.OrdinalIgnoreCase))
            {
                Log("FALHA: mensagem ao usuário ainda manda verificar a internet");
                return false;
            }

            Log($"OK — causa={causa}, sem retry, mensagem ao usuário: \"{mensagem}\"");
            Log($"       técnico: {detalhe}");
            return true;
        }

        // O que de fato fecha o contrato: bytes gravados, hash calculado, comparado
        // contra o que foi declarado — arquivo por arquivo.
        [AutoTeste(true)]
        public async Task<bool> TesteIntegridadeComparaHashDeVerdade()
        {
            // A unique folder per run keeps parallel or leftover runs from sharing files.
            var pasta = Path.Combine(Path.GetTempPath(), $"PdvContratoTeste_{Guid.NewGuid():N}");
            Directory.CreateDirectory(pasta);

            try
            {
                // Uses the real single-object reply so the file name and promised hash come from
                // the API rather than from the test.
                var dados = JsonSerializer.Deserialize<AtualizacaoResponse>(CorpoRealObjetoUnico, _opcoes);
                if (dados?.Manifesto is null || dados.Manifesto.Count != 1)
                {
                    Log("manifesto real não chegou populado");
                    return false;
                }
                var nome = dados.Manifesto[0].Arquivo;
                var hashPrometido = dados.Manifesto[0].Sha256;
                var caminho = Path.Combine(pasta, nome);

                // O hash do manifesto real de 1.0.3.0 é o que a API prometeu — não
                // um hash criado junto com o arquivo, que tornaria o teste tautológico.
                if (hashPrometido.Length != 64)
                {
                    Log($"hash do manifesto real inesperado: '{hashPrometido}'");
                    return false;
                }

                // Mesmos bytes, mesmo método: SHA-256 do conteúdo gravado.
                var conteudo = System.Text.Encoding.UTF8.GetBytes("conteudo de teste do launcher do pdv");
                await File.WriteAllBytesAsync(caminho, conteudo);
                // Uppercase hex from Convert.ToHexString; the passing case depends on the service
                // accepting this exact form.
                var hashReal = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(conteudo));

                // Caso que TINHA de passar.
                var certo = await IntegrityService.ValidarArquivosPeloManifestoAsync(pasta,
                    new PdvFileManifest { Files = [new() { Name = nome, Sha256 = hashReal }] });
                if (!certo.IsSuccess) { Log("esperava aprovar hash correto, reprovou:\n" + certo.Report); return false; }
                // A passing result whose report never names the file could come from a check that
                // skipped every entry.
                if (!certo.Report.Contains(nome)) { Log("relatório não menciona o arquivo — não comparou nada"); return false; }

                // Caso que TINHA de reprovar. Sem este lado o teste passaria para
                // qualquer método que simplesmente lesse o campo.
                var errado = await IntegrityService.ValidarArquivosPeloManifestoAsync(pasta,
                    new PdvFileManifest { Files = [new() { Name = nome, Sha256 = hashPrometido }] });
                if (errado.IsSuccess) { Log("FALHA GRAVE: aprovou arquivo com hash divergente"); return false; }

                // E a entrada em branco.
                var emBranco = await IntegrityService.ValidarArquivosPeloManifestoAsync(pasta,
                    new PdvFileManifest { Files = [new() { Name = "", Sha256 = "" }] });
                // An empty name points at the folder itself, not a file, so a missing file must
                // not be read as a match.
                if (emBranco.IsSuccess) { Log("FALHA GRAVE: manifesto em branco aprovou a integridade"); return false; }

                Log($"OK — hash certo APROVA, hash divergente REPROVA, entrada em branco REPROVA.");
                Log($"       relatório do caso aprovado: {certo.Report.Trim()}");
                Log($"       relatório do caso divergente: {errado.Report.Trim().Replace("\r\n", " | ")}");
                return true;
            }
            finally
            {
                // Errors during cleanup are swallowed so they cannot hide the test's real result.
                try { Directory.Delete(pasta, true); } catch { /* limpeza */ }
            }
        }

        /// <summary>
        /// Copies each name and hash across one to one, so an empty input gives an empty Files
        /// list, not null.
        /// </summary>
        private static PdvFileManifest ConverterParaManifestoLocal(List<ManifestoArquivo> manifesto)
        {
            // Converte o manifesto de distribuição para o formato lido pelo
            // método de integridade.
            return new PdvFileManifest
            {
                Files = manifesto.ConvertAll(m => new ManifestFile { Name = m.Arquivo, Sha256 = m.Sha256 })
            };
        }

        /// <summary>
        /// Returns true only when parsing throws JsonException; other exception types are not
        /// caught and reach the caller.
        /// </summary>
        private static bool EstouraJson(string corpo, out string mensagem)
        {
            try
            {
                var r = JsonSerializer.Deserialize<AtualizacaoResponse>(corpo, _opcoes);
                // Reports what the parser produced instead of throwing, so the log shows the wrong
                // shape it accepted.
                mensagem = $"NÃO estourou — Manifesto={(r?.Manifesto is null ? "null" : r.Manifesto.Count + " item(ns)")}";
                Log($"FALHA: {mensagem} para o corpo {corpo}");
                return false;
            }
            catch (JsonException ex)
            {
                mensagem = ex.Message;
                return true;
            }
        }

        private static void Log(string msg)
        {
            System.Console.WriteLine("   [contrato] " + msg);
            // Flushes after every line so the output stays in order and survives a crash partway
            // through.
            System.Console.Out.Flush();
        }
    }
}
