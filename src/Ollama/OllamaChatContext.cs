using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuaraNo.Common.OpenLlm.Ollama;

/// <summary>
/// A client of the Ollama REST API at BaseUrl, for chat, embeddings and model information.
/// </summary>
public class OllamaChatContext
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly int _timeoutMilliseconds;

    public OllamaChatContext(int timeoutMilliseconds)
    {
        _timeoutMilliseconds = timeoutMilliseconds;
    }

    public string? BaseUrl { get; set; }
    public float Temperature { get; set; }
    public string? LanguageModel { get; set; }
    public string? EmbeddingsModel { get; set; }
    public string? SystemPrompt { get; set; }
    /// <summary>
    /// When set, every request carries it as a bearer token.
    /// </summary>
    public string? ApiKey { get; set; }

    public class EmbeddingResult
    {
        public float[]? Embedding { get; set; }
    }

    public Task<ResultModel<string>> Chat(string text) => Chat(text, false);

    /// <summary>
    /// Asks the model to answer in JSON.
    /// </summary>
    public Task<ResultModel<string>> ChatJson(string text) => Chat(text, true);

    private async Task<ResultModel<string>> Chat(string text, bool json)
    {
        var messages = new JsonArray();
        if (SystemPrompt != null)
        {
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = SystemPrompt });
        }
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = text });
        var request = new JsonObject
        {
            ["model"] = LanguageModel,
            ["messages"] = messages,
            ["stream"] = false,
            ["options"] = new JsonObject { ["temperature"] = Temperature }
        };
        if (json)
        {
            request["format"] = "json";
        }
        try
        {
            var reply = JsonNode.Parse(await Post("/api/chat", request));
            return new ResultModel<string> { Succes = true, Data = reply?["message"]?["content"]?.GetValue<string>() };
        }
        catch (Exception)
        {
            // No server, an HTTP error or an unreadable reply: the caller sees Succes false.
            return new ResultModel<string> { Succes = false };
        }
    }

    /// <summary>
    /// Throws when the call fails, so that callers can retry.
    /// </summary>
    public async Task<ResultModel<EmbeddingResult>> Embeddings(string text)
    {
        var reply = await Post("/api/embeddings", new JsonObject { ["model"] = EmbeddingsModel, ["prompt"] = text });
        var data = JsonSerializer.Deserialize<EmbeddingResult>(reply, JsonOptions);
        return new ResultModel<EmbeddingResult> { Succes = true, Data = data };
    }

    /// <summary>
    /// Information on LanguageModel, else on EmbeddingsModel, as the server's JSON text.
    /// </summary>
    public async Task<ResultModel<string>> FetchModelInfo()
    {
        try
        {
            var reply = await Post("/api/show", new JsonObject { ["model"] = LanguageModel ?? EmbeddingsModel });
            return new ResultModel<string> { Succes = true, Data = reply };
        }
        catch (Exception)
        {
            return new ResultModel<string> { Succes = false };
        }
    }

    private async Task<string> Post(string path, JsonObject body)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl?.TrimEnd('/') + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        if (ApiKey != null)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        }
        using var timeout = new CancellationTokenSource(_timeoutMilliseconds);
        using var response = await Http.SendAsync(message, timeout.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(timeout.Token);
    }
}
