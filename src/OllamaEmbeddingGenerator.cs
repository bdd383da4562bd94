/*
 * Calls an Ollama server through OllamaChatContext, either to split text into one sentence per
 * line with a chat prompt or to compute an embedding vector for a text. Both methods read Settings
 * for the server URL, optional JWT secret and model names. Each builds a new context with a
 * 60-second timeout and fetches model info before sending its request. Settings must be assigned
 * before either method is called.
 */
using System.Text;

using QuaraNo.Common.OpenLlm.Jwt;
using QuaraNo.Common.OpenLlm.Ollama;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing;

public class OllamaEmbeddingGenerator
{
    public virtual OllamaConnectionSettings Settings { get; set; }

    public async Task<List<string>?> SplitTextInLines(string text)
    {
        // The prompt asks the model to return the text under the DOCUMENT heading unchanged except
        // for a line feed after every sentence end, with no explanation and no empty lines; the
        // input text is appended after it.
        const string prompt = @"## DOEL
Zorg dat de tekst onder het kopje DOCUMENT, line-feeds achter elk einde van een zin krijgt.

## OUTPUT

Geef alleen de originele tekst met de line-feeds terug, zonder uitleg. Vermijd lege regels in de output.

## DOCUMENT

";
        var message = new StringBuilder().AppendLine(prompt)
                                         .AppendLine(text);

        var jwtHandler = new JwtTokenHandler();
        var apiUrl = Settings.ApiUrl;
        var secret = Settings.JwtSecret;
        // A token is signed only when a secret is configured; otherwise the context is given a
        // null ApiKey.
        var token = secret == null ? null : jwtHandler.GenerateToken(secret, "QuaraNo", "Insight", 999);
        var ollamaContext = new OllamaChatContext(timeoutMilliseconds: 60000)
        {
            BaseUrl = apiUrl,
            Temperature = 0.1f,
            LanguageModel =  Settings.ChatModel ?? "gemma2",
            EmbeddingsModel = Settings.EmbeddingModel ?? "nomic-embed-text",
            SystemPrompt = null,
            ApiKey = token
        };

        await ollamaContext.FetchModelInfo();
        var response = await ollamaContext.Chat(message.ToString());
        // A successful reply is split on "\n" into one entry per line; any unsuccessful call
        // yields null instead of throwing.
        return response.Succes == true ? response.Data?.Split("\n").ToList() : null;
    }

    /// <summary>
    /// Genereer embeddings. 3x retry vanwege onbetrouwbaarheid(problemen met aantal gegenereerde karaketers is soms 0)
    /// </summary>
    public async Task<float[]?> GenerateEmbedding(string text)
    {
        var jwtHandler = new JwtTokenHandler();
        var apiUrl = Settings.ApiUrl;
        var secret = Settings.JwtSecret;
        // One token is signed up front and reused by every retry attempt.
        var token = secret == null ? null : jwtHandler.GenerateToken(secret, "QuaraNo", "Insight", 999);

        var retry = 3;
        // Trace: retry goes 3→2, 2→1, 1→0 across three attempts; a failure with retry at 0 is
        // rethrown, so a third failure reaches the caller.
        while (retry-- > 0)
        {
            try
            {
                var ollamaContext = new OllamaChatContext(
                    timeoutMilliseconds: 60000)
                {
                    BaseUrl = apiUrl,
                    Temperature = 0.1f,
                    EmbeddingsModel = Settings?.EmbeddingModel ?? "nomic-embed-text",
                    SystemPrompt = null,
                    ApiKey = token
                };

                await ollamaContext.FetchModelInfo();
                var embeddings = await ollamaContext.Embeddings(text);
                return embeddings.Data.Embedding;
            }
            catch (Exception ex)
            {
                // Failures of earlier attempts are only written to stderr, including a
                // null-reference exception if Data is missing.
                Console.Error.WriteLine(ex.Message);
                if (retry == 0) throw;
            }
        }

        return null;
    }
}
