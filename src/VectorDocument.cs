/*
 * Defines the record the vector repository stores: text content, a list of embedding vectors, six
 * nullable integers that Find filters on in cascade, and identity and ordering fields.
 */
namespace QuaraNo.Common.OpenLlm.DocumentIndexing;
public interface IVectorDocument
{
    int? Id { get; set; }
    string? Label { get; set; }
    Guid? Uid { get; set; }
    uint? FkNode { get; set; }
    string? Content { get; set; }
    /// <summary>
    /// One vector per chunk; SearchNearest scores a document by its best-matching chunk.
    /// </summary>
    List<float[]>? Embedding { get; set; }
    int? h1 { get; set; }
    int? h2 { get; set; }
    int? h3 { get; set; }
    int? h4 { get; set; }
    int? h5 { get; set; }
    int? h6 { get; set; }
    int? Sorting { get; set; }

}
public class VectorDocument : IVectorDocument
{
    public int? Id { get; set; }
    public uint? FkNode { get; set; }
    public string? Label { get; set; }
    public Guid? Uid { get; set; }
    public string? Content { get; set; }
    public List<float[]>? Embedding { get; set; }
    public int? h1 { get; set; }
    public int? h2 { get; set; }
    public int? h3 { get; set; }
    public int? h4 { get; set; }
    public int? h5 { get; set; }
    public int? h6 { get; set; }
    public int? Sorting { get; set; }
}
