namespace QuaraNo.Common.OpenLlm.DocumentIndexing;

public static class VectorRepositoryExtensions
{
    public class ScoreModel<T> where T : class, IVectorDocument, new()
    {
        public T Document { get; set; }
        public float Score { get; set; }

    }

    public static IEnumerable<T> SearchNearest<T>(this IEnumerable<T> documents, float[] queryVector, int topK = 5, float? threshold = 0.5f) where T : class, IVectorDocument, new()
    {
        // Each document is scored by its best chunk above the threshold, so a document with many
        // chunks appears only once in the results.
        return documents.SelectMany(doc => doc.Embedding.Select(chunk => new ScoreModel<T> { Document = doc
        , Score = chunk.CosineSimilarity(queryVector) }))                       // Compute cosine similarity for each chunk
            .Where(scored => threshold == null || scored.Score >= threshold)       // Apply threshold if provided
            .GroupBy(scoreGroup => scoreGroup.Document)                            // Group by document to get the best chunk per document
            .Select(scoreGroup => scoreGroup.OrderByDescending(s => s.Score)
                      .FirstOrDefault()) // Take best chunk per document
            .OrderByDescending(x => x.Score)                                       // Order by similarity score descending
            .Take(topK)                                                            // Return only top `topK` results
            .Select(s => s.Document);
    }

    /// <summary>
    /// Berekent de cosinus gelijkenis tussen twee vectoren.
    /// </summary>
    public static float CosineSimilarity(this float[] a, float[] b)
    {
        // Vectors of different length, such as those from another embedding model, score 0 instead
        // of throwing.
        if (a == null || b == null || a.Length != b.Length)
            return 0;

        var dotProduct = a.Zip(b, (x, y) => x * y).Sum();
        var magnitudeA = (float)Math.Sqrt(a.Sum(x => x * x));
        var magnitudeB = (float)Math.Sqrt(b.Sum(x => x * x));

        // A zero vector makes the denominator 0 and gives NaN or infinity, which then sorts and
        // filters unpredictably.
        return dotProduct / (magnitudeA * magnitudeB);
    }
}
