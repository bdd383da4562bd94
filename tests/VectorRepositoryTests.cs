/*
 * Tests VectorRepository on a fresh temp database file per test: numbering across reopens,
 * replacing by Id, Find by heading numbers, deleting and nearest search. It also tests the
 * in-memory SearchNearest and CosineSimilarity extensions on hand-built vectors.
 */
using QuaraNo.Common.OpenLlm.DocumentIndexing;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing.Tests;

public class VectorRepositoryTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");

    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// Each params array becomes one embedding chunk, so Doc("a") gets an empty embedding list.
    /// </summary>
    private static VectorDocument Doc(string content, int? h1 = null, int? h2 = null, int? h3 = null, params float[][] embedding) =>
        new() { Content = content, h1 = h1, h2 = h2, h3 = h3, Embedding = embedding.ToList() };

    [Fact]
    public void StoreEmbedding_NumbersDocumentsAndContinuesAfterReopen()
    {
        // Disposing the first repository and opening a second on the same file checks that
        // numbering resumes from the stored data.
        using (var repo = new VectorRepository<VectorDocument>(_path))
        {
            repo.StoreEmbedding(Doc("a"));
            repo.StoreEmbedding(Doc("b"));
        }
        using (var repo = new VectorRepository<VectorDocument>(_path))
        {
            var doc = Doc("c");
            repo.StoreEmbedding(doc);
            // Ids go out as 1, 2, 3 in store order, and the third continues after the reopen.
            Assert.Equal(3, doc.Id);

            // Storing with an existing Id replaces that document: the count stays 3, and "a"
            // becomes "a2".
            repo.StoreEmbedding(new VectorDocument { Id = 1, Content = "a2" });
            Assert.Equal(3, repo.Count());
            Assert.Equal(new[] { "a2", "b", "c" }, repo.FindAll()!.OrderBy(d => d.Id).Select(d => d.Content));
        }
    }

    [Fact]
    public void Find_ChecksALevelOnlyWhenTheLevelAboveIsGiven()
    {
        using var repo = new VectorRepository<VectorDocument>(_path);
        repo.StoreEmbedding(Doc("1", 1));
        repo.StoreEmbedding(Doc("1.1", 1, 1));
        repo.StoreEmbedding(Doc("1.2.3", 1, 2, 3));
        repo.StoreEmbedding(Doc("2.1", 2, 1));

        // A given level narrows the match, and a null level ends the narrowing. So Find(null, 2)
        // matches all four documents, and Find(1, null, 9) never looks at the 9.
        Assert.Equal(new[] { "1", "1.1", "1.2.3" }, repo.Find(1)!.Select(d => d.Content));
        Assert.Equal(new[] { "1.2.3" }, repo.Find(1, 2)!.Select(d => d.Content));
        Assert.Equal(4, repo.Find(null, 2)!.Count);
        Assert.Equal(new[] { "1", "1.1", "1.2.3" }, repo.Find(1, null, 9)!.Select(d => d.Content));
        Assert.Equal(new[] { "2.1" }, repo.Find(d => d.h1 == 2)!.Select(d => d.Content));
    }

    [Fact]
    public void Delete_RemovesOneOrAll()
    {
        using var repo = new VectorRepository<VectorDocument>(_path);
        repo.StoreEmbedding(Doc("a"));
        repo.StoreEmbedding(Doc("b"));

        // Delete takes the Id that StoreEmbedding assigned, here 1 for "a".
        repo.Delete(1);
        Assert.Equal(new[] { "b" }, repo.FindAll()!.Select(d => d.Content));
        repo.DeleteAll();
        Assert.Equal(0, repo.Count());
    }

    [Fact]
    public void SearchNearest_ReturnsTheClosestDocumentFirst()
    {
        using var repo = new VectorRepository<VectorDocument>(_path);
        // Cosine with [1, 0] is about 0.995 for near, 0.6 for far and -1 for opposite, and the
        // test expects opposite to be left out.
        repo.StoreEmbedding(Doc("far", embedding: [[0.6f, 0.8f]]));
        repo.StoreEmbedding(Doc("near", embedding: [[1f, 0.1f]]));
        repo.StoreEmbedding(Doc("opposite", embedding: [[-1f, 0f]]));

        Assert.Equal(new[] { "near", "far" }, repo.SearchNearest([1f, 0f])!.Select(d => d.Content));
    }
}

public class VectorRepositoryExtensionsTests
{
    [Fact]
    public void SearchNearest_ScoresEachDocumentByItsBestChunk()
    {
        // Against [1, 0], "two chunks" scores 1 through its second chunk. "close" scores 0.9/√0.9
        // ≈ 0.949 and "weak" scores 0.3/√0.9 ≈ 0.316.
        var docs = new[]
        {
            new VectorDocument { Content = "two chunks", Embedding = [[0f, 1f], [1f, 0f]] },
            new VectorDocument { Content = "close", Embedding = [[0.9f, 0.3f]] },
            new VectorDocument { Content = "weak", Embedding = [[0.3f, 0.9f]] },
        };

        // A 0.5 threshold drops weak, a null threshold keeps all three, and topK 1 keeps only the
        // best.
        Assert.Equal(new[] { "two chunks", "close" }, docs.SearchNearest([1f, 0f], topK: 5, threshold: 0.5f).Select(d => d.Content));
        Assert.Equal(new[] { "two chunks", "close", "weak" }, docs.SearchNearest([1f, 0f], topK: 5, threshold: null).Select(d => d.Content));
        Assert.Equal(new[] { "two chunks" }, docs.SearchNearest([1f, 0f], topK: 1).Select(d => d.Content));
    }

    [Fact]
    public void CosineSimilarity_OfUnequalLengthsIsZero()
    {
        // Vectors of unequal length score 0 instead of throwing. Magnitude does not count, so [2,
        // 0] against [1, 0] gives 1 to five decimals.
        Assert.Equal(0f, new[] { 1f, 0f }.CosineSimilarity([1f, 0f, 0f]));
        Assert.Equal(1f, new[] { 2f, 0f }.CosineSimilarity([1f, 0f]), 5);
    }
}
