/*
 * Holds the endpoint, key and model names that the indexer passes to its embedding and chat calls.
 */
namespace QuaraNo.Common.OpenLlm.DocumentIndexing
{
    public class OllamaConnectionSettings
    {
        public virtual string ApiUrl { get; set;}
        public virtual string JwtSecret { get; set;}
        public virtual string EmbeddingModel { get; set;}
        public virtual string ChatModel { get; set;}
        
    }
}
