/*
 * Tests OllamaEmbeddingGenerator against the shared server and against a closed port. Embeddings
 * must be repeatable and depend on the text, a failing embedding call must be retried before its
 * error escapes, and sentence splitting falls back to null.
 */
using QuaraNo.Common.OpenLlm.DocumentIndexing;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing.Tests;

[Collection("Ollama")]
public class OllamaEmbeddingGeneratorTests(OllamaStandInFixture ollama)
{
    /// <summary>
    /// Loopback port 9 is expected to have no listener, so every request sent there fails.
    /// </summary>
    private const string NoServer = "http://127.0.0.1:9";

    private static OllamaEmbeddingGenerator Generator(string url, string? secret = null) =>
        new() { Settings = new OllamaConnectionSettings { ApiUrl = url, JwtSecret = secret } };

    [Fact]
    public async Task GenerateEmbedding_GivesTheSameVectorForTheSameText()
    {
        var generator = Generator(ollama.Url, "a secret of at least thirty-two bytes");

        var first = await generator.GenerateEmbedding("The logo is blue");

        Assert.NotEmpty(first!);
        Assert.Equal(first, await generator.GenerateEmbedding("The logo is blue"));
        Assert.NotEqual(first, await generator.GenerateEmbedding("Something else"));
    }

    [Fact]
    public async Task GenerateEmbedding_ThrowsAfterThreeTriesWithoutServer()
    {
        // Standard error is captured so the test can count the lines the tries write. The finally
        // block restores it even when the assertion fails.
        var error = new StringWriter();
        var console = Console.Error;
        Console.SetError(error);
        try
        {
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => Generator(NoServer).GenerateEmbedding("text"));
        }
        finally
        {
            Console.SetError(console);
        }
        // The test expects one error line per failed try, three in all, before the
        // HttpRequestException escapes.
        Assert.Equal(3, error.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Fact]
    public async Task SplitTextInLines_GivesOneSentenceALineOrNullWithoutServer()
    {
        var lines = await Generator(ollama.Url).SplitTextInLines("First sentence here. Second one follows!");

        Assert.Contains("First sentence here.", lines!);
        Assert.Contains("Second one follows!", lines);
        // Without a server, splitting yields null instead of throwing.
        Assert.Null(await Generator(NoServer).SplitTextInLines("First. Second."));
    }
}
