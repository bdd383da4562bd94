// The library's example: indexes a markdown file into index.db and prints the answer to a question.
// Usage: dotnet run --project example -- <markdown file> "<question>"
// Settings come from OLLAMA_API_URL (default http://127.0.0.1:11434), OLLAMA_EMBEDDING_MODEL,
// OLLAMA_CHAT_MODEL, OLLAMA_JWT_SECRET and COREFERENCING_PROMPT.
using QuaraNo.Common.OpenLlm.DocumentIndexing;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <markdown file> \"<question>\"");
    return 1;
}

var settings = new OllamaConnectionSettings
{
    ApiUrl = Environment.GetEnvironmentVariable("OLLAMA_API_URL") ?? "http://127.0.0.1:11434",
    EmbeddingModel = Environment.GetEnvironmentVariable("OLLAMA_EMBEDDING_MODEL"),
    ChatModel = Environment.GetEnvironmentVariable("OLLAMA_CHAT_MODEL"),
    JwtSecret = Environment.GetEnvironmentVariable("OLLAMA_JWT_SECRET")
};
using var indexer = new DocumentIndexer<VectorDocument>("index.db", settings)
{
    CoReferencingPrompt = Environment.GetEnvironmentVariable("COREFERENCING_PROMPT")
};

indexer.VectorRepo.DeleteAll();
await indexer.IndexDocument(args[0]);

Console.WriteLine();
Console.WriteLine($"Q: {args[1]}");
Console.WriteLine(await indexer.Query(args[1]));
return 0;
