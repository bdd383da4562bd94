/*
 * Tests MarkdownChunker on one document with front matter, two headings and a fenced code block
 * holding a hash line. It checks how sections are cut and flagged, that each section's Chunks is
 * just its content, and how long text is cut into overlapping word chunks.
 */
using QuaraNo.Common.OpenLlm.DocumentIndexing;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing.Tests;

public class MarkdownChunkerTests
{
    /// <summary>
    /// "# not a heading" sits inside a code fence, so it must stay in the code block and not become
    /// a heading.
    /// </summary>
    private const string Document = "---\ntitle: Demo\n---\n# Intro\nSome text here.\n## Usage\n```bash\n# not a heading\n```\nMore text.\n";

    [Fact]
    public void SplitByStructure_GivesEachSectionItsKind()
    {
        var sections = new MarkdownChunker().SplitByStructure(Document);

        Assert.Equal(new[] { "---\ntitle: Demo\n---", "# Intro", "Some text here.", "## Usage", "```bash\n# not a heading\n```", "More text." },
                     sections.Select(s => s.Content.Trim()));
        Assert.True(sections[0].IsMetadata);
        Assert.False(sections[0].IsHeading);
        // Plain text sections leave IsHeading null, while the code block sets it to false.
        Assert.Equal(new bool?[] { true, null, true, false, null }, sections.Skip(1).Select(s => s.IsHeading));
        Assert.True(sections[4].IsCodeBlock);

        // Text before the first heading becomes its own section, and IsMetadata stays null for it.
        var intro = new MarkdownChunker().SplitByStructure("---\ntitle: Demo\n---\nIntro text.\n# Intro\n");
        Assert.Equal(new[] { "---\ntitle: Demo\n---", "Intro text.", "# Intro" }, intro.Select(s => s.Content.Trim()));
        Assert.Null(intro[1].IsMetadata);
    }

    [Fact]
    public void SplitMarkdownDocumentAndCreateChunks_FillsChunks()
    {
        var sections = new MarkdownChunker().SplitMarkdownDocumentAndCreateChunks(Document);

        Assert.All(sections, s => Assert.Equal(new[] { s.Content }, s.Chunks));
    }

    [Fact]
    public void SplitLargeChunkOnWords_KeepsShortTextWholeAndOverlapsLongText()
    {
        var chunker = new MarkdownChunker();
        // Text within the 200-character limit comes back unchanged as one chunk.
        Assert.Equal(new[] { "short text" }, chunker.SplitLargeChunkOnWords("short text", 200));

        var words = Enumerable.Range(0, 200).Select(i => $"word{i}").ToList();
        var chunks = chunker.SplitLargeChunkOnWords(string.Join(" ", words), 200);

        Assert.True(chunks.Count > 1);
        Assert.All(chunks, c => Assert.True(c.Length <= 200));
        // Each chunk starts with a word the previous chunk also holds, so neighbouring chunks
        // overlap.
        for (var i = 1; i < chunks.Count; i++)
        {
            Assert.Contains(chunks[i].Split(' ')[0], chunks[i - 1].Split(' '));
        }
        // Distinct over all chunk words gives back the 200 words in order, so no word is lost and
        // the overlap only repeats words.
        Assert.Equal(words, chunks.SelectMany(c => c.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Distinct());
    }
}
