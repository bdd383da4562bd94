/*
 * Runs DocumentIndexer end to end against the shared Ollama-compatible server. Each test writes
 * its markdown to a fresh temp file and indexes it into a fresh temp database through Index. It
 * then checks the stored VectorDocuments, the collected log or a query answer. Dispose deletes
 * both files.
 */
using QuaraNo.Common.OpenLlm.DocumentIndexing;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing.Tests;

[Collection("Ollama")]
public class DocumentIndexerTests(OllamaStandInFixture ollama) : IDisposable
{
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");
    private readonly string _markdown = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.md");
    private readonly List<string> _log = new();

    /// <summary>
    /// Lowers EmbeddingsMaxTokens to 100, so the 150-word line in the first test has to yield
    /// several embeddings.
    /// </summary>
    private class Indexer(string path, OllamaConnectionSettings settings) : DocumentIndexer<VectorDocument>(path, settings)
    {
        protected override int? EmbeddingsMaxTokens { get; set; } = 100;
    }

    public void Dispose()
    {
        File.Delete(_database);
        File.Delete(_markdown);
    }

    private async Task<Indexer> Index(string markdown, string? chatModel = null, string? coReferencingPrompt = null, bool useLLMToSplitLines = false)
    {
        await File.WriteAllTextAsync(_markdown, markdown);
        var indexer = new Indexer(_database, new OllamaConnectionSettings { ApiUrl = ollama.Url, ChatModel = chatModel })
        {
            CoReferencingPrompt = coReferencingPrompt,
            UseLLMToSplitLines = useLLMToSplitLines,
            OnIndexLog = _log.Add
        };
        await indexer.IndexDocument(_markdown);
        return indexer;
    }

    [Fact]
    public async Task IndexDocument_StoresNumberedSectionsWithEmbeddings()
    {
        // The 150 repeated words go past the 100-token cap that Indexer sets.
        var longLine = string.Join(" ", Enumerable.Repeat("word", 150));
        using var indexer = await Index($"---\ntitle: Guide\n---\n# Guide\nIntro.\n## Install\nInstall it.\n## Use\n{longLine}\n# Second\n### Deep\nDeep text.\n");

        var stored = indexer.VectorRepo.FindAll()!.OrderBy(d => d.Sorting).ToList();

        // The nine stored sections get Sorting 1 to 9 in document order, and the front matter is
        // not among them.
        Assert.Equal(Enumerable.Range(1, 9).Cast<int?>(), stored.Select(d => d.Sorting));
        Assert.DoesNotContain(stored, d => d.Content!.Contains("title:"));
        // Each heading and the text under it share a number. "### Deep" sits directly under "#
        // Second", so it becomes 2.1.1, with the skipped h2 level counting as 1.
        Assert.Equal(new[] { "1", "1", "1.1", "1.1", "1.2", "1.2", "2", "2.1.1", "2.1.1" },
                     stored.Select(d => string.Join(".", new[] { d.h1, d.h2, d.h3, d.h4, d.h5, d.h6 }.Where(h => h != null))));
        Assert.All(stored, d => Assert.NotEmpty(d.Embedding!));
        // Index 5 is the 150-word line, and the test expects three embeddings for it.
        Assert.Equal(3, stored[5].Embedding!.Count);
    }

    [Fact]
    public async Task Query_ReturnsTheWholeSubsectionOfTheBestHit()
    {
        using var indexer = await Index("# Guide\n## Install\nInstall the tool with the installer.\n## Colours\nThe logo is blue.\n");

        var answer = await indexer.Query("How do I install the tool?");

        // The answer is the whole Install subsection, heading and body, with nothing from the
        // Colours section.
        Assert.Equal(new[] { "## Install", "Install the tool with the installer." }, answer.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task IndexDocument_CoReferencesOnlyTextThroughTheChatModel()
    {
        using var indexer = await Index("# Title\nFirst sentence. Second sentence.\n", "chat", "Resolve references.");

        // Only the text section reaches the co-referencing prompt, not the heading. The server's
        // chat reply puts a line feed after each sentence end, so the section ends up with two
        // embeddings, one per line.
        Assert.Equal(new[] { "CoRef: \nFirst sentence.\nSecond sentence.\n" }, _log.Where(l => l.StartsWith("CoRef:")));
        Assert.Equal(2, indexer.VectorRepo.Find(d => d.Sorting == 2)!.Single().Embedding!.Count);
    }

    [Theory]
    [InlineData(true, new[] { "First sentence.", "Second sentence." })]
    [InlineData(false, new[] { "First sentence. Second sentence." })]
    public async Task IndexDocument_SplitsLinesThroughTheChatModelWhenAsked(bool useLLMToSplitLines, string[] embeddedLines)
    {
        using var indexer = await Index("# Title\nFirst sentence. Second sentence.\n", useLLMToSplitLines: useLLMToSplitLines);

        // Sorting 2 is the text section that follows the "# Title" heading.
        var embeddings = indexer.VectorRepo.Find(d => d.Sorting == 2)!.Single().Embedding!;
        foreach (var line in embeddedLines)
        {
            // Each expected line's own embedding must be among the section's embeddings. The test
            // can compare them directly because the server's hashed embeddings are the same for
            // the same text.
            Assert.Contains(await indexer.EmbeddingGenerator.GenerateEmbedding(line), embeddings);
        }
        // For this short text, only the chat split gives more than one embedding.
        Assert.Equal(useLLMToSplitLines, embeddings.Count > 1);
    }
}
