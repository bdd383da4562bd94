// Stand-in for an Ollama server, which cannot be installed here. It answers /api/embeddings,
// /api/chat and /api/show on the URL it is given (default Ollama's own, http://127.0.0.1:11434):
// embeddings are word counts hashed into a fixed number of dimensions, chat replies echo the last
// user message with a line feed after each sentence end.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

const int Dimensions = 256;
var url = args.Length > 0 ? args[0] : "http://127.0.0.1:11434";

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();

app.MapPost("/api/embeddings", async (HttpRequest request) =>
{
    var body = await Read(request);
    var vector = new float[Dimensions];
    foreach (Match word in Regex.Matches(body["prompt"]?.GetValue<string>().ToLowerInvariant() ?? "", @"[\p{L}\p{N}]+"))
    {
        vector[StableHash(word.Value) % Dimensions]++;
    }
    var length = MathF.Sqrt(vector.Sum(v => v * v));
    return Results.Json(new { embedding = length == 0 ? vector : vector.Select(v => v / length) });
});

app.MapPost("/api/chat", async (HttpRequest request) =>
{
    var body = await Read(request);
    var text = body["messages"]!.AsArray().Last(m => m?["role"]?.GetValue<string>() == "user")!["content"]!.GetValue<string>();
    var lines = Regex.Replace(text, @"(?<=[.!?])\s+", "\n");
    var content = body["format"]?.GetValue<string>() == "json" ? JsonSerializer.Serialize(new { succes = true, text = lines }) : lines;
    return Results.Json(new { model = body["model"]?.GetValue<string>(), message = new { role = "assistant", content }, done = true });
});

app.MapPost("/api/show", async (HttpRequest request) =>
{
    var body = await Read(request);
    return Results.Json(new { model = body["model"]?.GetValue<string>(), details = new { family = "stand-in", format = "hashed words", embedding_length = Dimensions } });
});

Console.WriteLine($"Ollama stand-in listening on {url}");
app.Run(url);

// Prints one line for each request: the path, the model and the Authorization header when one came.
static async Task<JsonNode> Read(HttpRequest request)
{
    var body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
    var authorization = request.Headers.Authorization.ToString();
    Console.WriteLine($"{request.Path} model={body["model"]}" + (authorization.Length > 0 ? $" Authorization: {authorization}" : ""));
    return body;
}

// FNV-1a over the UTF-8 bytes: the same word gives the same dimension in every process.
static uint StableHash(string word)
{
    var hash = 2166136261;
    foreach (var b in Encoding.UTF8.GetBytes(word))
    {
        hash = (hash ^ b) * 16777619;
    }
    return hash;
}
