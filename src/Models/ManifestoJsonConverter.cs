/*
 * Reads a manifest JSON value into a list of file-name and SHA-256 entries, and writes that list
 * back out. The input can be an array of objects, a single object, or an object that holds either
 * of those under a "Files" property. Read parses the value and hands the root to Converter, which
 * builds each entry through LerEntrada. LerEntrada uses LerTexto's case-insensitive lookup and
 * throws if either field is missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PDV_Launcher.Models
{
    public sealed class ManifestoJsonConverter : JsonConverter<List<ManifestoArquivo>>
    {
        public override List<ManifestoArquivo> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var documento = JsonDocument.ParseValue(ref reader);
            // Only the root may be unwrapped, so {"Files":{"Name":"a","Sha256":"x"}} gives one
            // entry, while a Files object inside that object is read as an entry and not unwrapped
            // again.
            return Converter(documento.RootElement, podeDesembrulharFiles: true);
        }

        private static List<ManifestoArquivo> Converter(JsonElement elemento, bool podeDesembrulharFiles)
        {
            switch (elemento.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    // A JSON null yields a null list, not an empty one.
                    return null;

                case JsonValueKind.Array:
                    var lista = new List<ManifestoArquivo>(elemento.GetArrayLength());
                    foreach (var item in elemento.EnumerateArray())
                    {
                        // Strings, numbers or nested arrays inside the array throw instead of
                        // being skipped.
                        if (item.ValueKind != JsonValueKind.Object)
                            throw new JsonException(
                                $"campo \"manifesto\": item do array veio como {item.ValueKind}, e o contrato é objeto com Name/Sha256.");
                        lista.Add(LerEntrada(item));
                    }
                    return lista;

                case JsonValueKind.Object:
                    // When an object has both Files and Name, Files wins and Name is ignored.
                    if (podeDesembrulharFiles && TentarAcharFiles(elemento, out var files))
                        return Converter(files, false);
                    return new List<ManifestoArquivo> { LerEntrada(elemento) };

                default:
                    throw new JsonException(
                        $"campo \"manifesto\" veio como {elemento.ValueKind}, e o contrato é array de objetos (ou um objeto único quando o pacote tem um arquivo só).");
            }
        }

        private static bool TentarAcharFiles(JsonElement objeto, out JsonElement files)
        {
            foreach (var prop in objeto.EnumerateObject())
            {
                // "files" or "FILES" also match, and the first match is the one used.
                if (string.Equals(prop.Name, "Files", StringComparison.OrdinalIgnoreCase))
                {
                    files = prop.Value;
                    return true;
                }
            }
            files = default;
            return false;
        }

        private static ManifestoArquivo LerEntrada(JsonElement objeto)
        {
            var nome = LerTexto(objeto, "Name");
            var sha = LerTexto(objeto, "Sha256");
            // A value of only spaces counts as absent, so Name " " throws just like a missing
            // Name.
            if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(sha))
                throw new JsonException(
                    $"campo \"manifesto\": entrada sem Name e/ou Sha256 (Name={(string.IsNullOrWhiteSpace(nome) ? "ausente" : "presente")}, " +
                    $"Sha256={(string.IsNullOrWhiteSpace(sha) ? "ausente" : "presente")}). Manifesto ilegível não pode virar entrada em branco — " +
                    $"a verificação de integridade passaria sem verificar nada.");

            return new ManifestoArquivo { Arquivo = nome, Sha256 = sha };
        }

        private static string LerTexto(JsonElement objeto, string campo)
        {
            foreach (var prop in objeto.EnumerateObject())
            {
                if (!string.Equals(prop.Name, campo, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The first matching property decides: if it is a number, the result is null and
                // LerEntrada rejects the entry, even when a later duplicate holds a string.
                return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;
            }
            return null;
        }

        public override void Write(Utf8JsonWriter writer, List<ManifestoArquivo> value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The output is always the array form, so a single-object or Files-wrapped input is
            // normalised when it is written back.
            writer.WriteStartArray();
            foreach (var arquivo in value)
            {
                writer.WriteStartObject();
                writer.WriteString("Name", arquivo.Arquivo);
                writer.WriteString("Sha256", arquivo.Sha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }
}
