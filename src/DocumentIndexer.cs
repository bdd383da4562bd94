/*
 * Turns a markdown file into stored vector documents and answers queries from them.
 * MarkdownChunker splits the text into sections. Each section that is not front matter becomes one
 * document, tagged with the heading numbers in force at that point. Non-heading text may first be
 * rewritten by the chat model (coreference) and broken into sentence lines. Each line is cut into
 * overlapping token windows, and every window is embedded into the same document. Query embeds the
 * question and returns the full text of the h1/h2 subsections that hold the nearest matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuaraNo.Common.IO;
using QuaraNo.Common.OpenLlm.Ollama;
using System.Text.RegularExpressions;
using QuaraNo.Common.Collections;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing
{
    public class DocumentIndexer<T> : IDisposable where T : class, IVectorDocument, new()
    {
        public readonly TokenLimiter TokenLimiter;
        public readonly MarkdownChunker Chunker;
        //embeddings:
        public readonly OllamaEmbeddingGenerator EmbeddingGenerator;
        
        public readonly VectorRepository<T> VectorRepo;
        /// <summary>
        /// Receives the heading numbering and each coreferenced text during indexing; every call is
        /// null-conditional, so setting it to null silences logging.
        /// </summary>
        public virtual System.Action<string> OnIndexLog { get; set; } = Console.WriteLine;
        
        /// <summary>
        /// Builds the repository at path with an embedding generator that has no settings yet; the
        /// public constructor supplies them.
        /// </summary>
        protected DocumentIndexer(string path)
        {
            VectorRepo = new VectorRepository<T>(path);
            Chunker = new MarkdownChunker();
            
            EmbeddingGenerator = new OllamaEmbeddingGenerator();
            
            TokenLimiter = new TokenLimiter();
        }

        /// <summary>
        /// The settings feed the embeddings, the chat model check in IndexDocument and the endpoint
        /// and key used by CoReference.
        /// </summary>
        public DocumentIndexer(string path, OllamaConnectionSettings settings) : this(path)
        {
            this.EmbeddingGenerator.Settings = settings;
        }
        
        #region To override
        
        public virtual  Microsoft.Extensions.Logging.ILogger  Logger { get; set; }
        
        public virtual bool UseLLMToSplitLines { get; set; }
        
        /// <summary>
        /// Left null, coreference is skipped and sections are embedded as written.
        /// </summary>
        public string CoReferencingPrompt { get; set; }

        protected virtual int? ModelMaxTokens { get; set; }
        
        /// <summary>
        /// When null, the token window for each embedded line is 1000.
        /// </summary>
        protected virtual int? EmbeddingsMaxTokens { get; set; }
        #endregion

        /// <summary>
        /// Case n clears the deeper counters, adds one to level n (null becomes 1) and sets any
        /// missing ancestor to 1. Example: with h1=2, h2=3, a level 2 heading gives h2=4 and a
        /// prefix of 2.4. A level 4 heading seen right after h1=1 gives 1.1.1.1. Levels outside 1
        /// to 6 change nothing but are still logged.
        /// </summary>
        protected virtual void UpdateHeadings(int heading, 
                                                ref int? h1,  // Using ref in order to increment nested headings too
                                                ref int? h2,
                                                ref int? h3,
                                                ref int? h4,
                                                ref int? h5,
                                                ref int? h6,
                                                string section) // Example ## The logo 1.1.1
        {
            // Update all parent headings
            switch (heading)
            {
                case 1:
                    h2 = default;
                    h3 = default;
                    h4 =  default;
                    h5 =  default;
                    h6 =  default;
                    h1 = (h1 ?? 0) + 1;   
                    break;                   
                case 2:
                    h3 =  default;         
                    h4 =  default;
                    h5 =  default;
                    h6 =  default;
                    h2 = (h2 ?? 0) + 1;
                    h1 = h1 ?? 1;
                    break;
                case 3:
                    h4 =  default;
                    h5 =  default;
                    h6 =  default;
                    h3 = (h3 ?? 0) + 1;
                    h2 = h2 ?? 1;
                    h1 = h1 ?? 1;
                    break;
                case 4:
                    h5 =  default;
                    h6 =  default;
                    h4 = (h4 ?? 0) + 1;
                    h3 = h3 ?? 1;
                    h2 = h2 ?? 1;
                    h1 = h1 ?? 1;
                    break;
                case 5:
                    h6 =  default;
                    h5 = (h5 ?? 0) + 1;
                    h4 = h4 ?? 1;
                    h3 = h3 ?? 1;
                    h2 = h2 ?? 1;
                    h1 = h1 ?? 1;
                    break;
                case 6:
                    h6 = (h6 ?? 0) + 1;
                    h5 = h5 ?? 1;
                    h4 = h4 ?? 1;
                    h3 = h3 ?? 1;
                    h2 = h2 ?? 1;
                    h1 = h1 ?? 1;
                    break;
            }
            
            var prefix = new List<string>().AddNotNull(h1?.ToString()).AddNotNull(h2?.ToString()).AddNotNull(h3?.ToString()).AddNotNull(h4?.ToString()).AddNotNull(h5?.ToString()).AddNotNull(h6?.ToString()).Combine(".");
            OnIndexLog?.Invoke($"{prefix} = {section}");
        }

        public virtual List<MarkdownChunker.SectionModel> SplitByStructure(string content)
        {
            return Chunker.SplitByStructure(content);
        }

        public virtual async Task IndexDocument(string markdownFilePath)
        {
            // Read all text
            var content = await PathHelpers.FileInfo(markdownFilePath).ReadAllTextAsync();
                                                                                             
            var sections = SplitByStructure(content); // Make structured sections

            await IndexDocument(sections);
        }
        
        #region Summary

        public class CoRefResult
        {
            public bool? succes { get; set; }
            public string error { get; set; }
            public string text { get; set; }
        }
        /// <summary>
        /// Sends content to the chat model under the given system prompt, at temperature 0.1 with a
        /// 60 second timeout, and expects JSON shaped like CoRefResult. The text is returned only
        /// when both the call and the parsed reply report success; any other outcome returns null,
        /// so the caller falls back to the original content.
        /// </summary>
        protected virtual async Task<string> CoReference(string prompt, OllamaConnectionSettings settings, string chatModel, string content)
        {
            var resultModel = await new OllamaChatContext(
                timeoutMilliseconds: 60000)
                {
                BaseUrl = settings.ApiUrl,
                Temperature = 0.1f,
                LanguageModel = chatModel,
                SystemPrompt = @$"{prompt}",
                ApiKey = settings.JwtSecret,
            }
                .ChatJson(content);

            if(resultModel.Succes == true)
            {
                var coResult = TryDeserializeObject<CoRefResult>(resultModel.Data);
                if (coResult != null && coResult is { succes: true })
                {
                    OnIndexLog?.Invoke($"CoRef: {coResult.text}");
                    return coResult.text;
                }
            }
            return default;
        }
        #endregion
        
        /// <summary>
        /// SplitByStructure
        /// For every section, create a VectorDocument, convert and limit the tokens.
        /// </summary>
        /// <param name="sections"></param>
        public virtual async Task IndexDocument(List<MarkdownChunker.SectionModel> sections)
        {
            int counter = 0;
            // Singleline lets .* run across newlines; group 1 is the leading run of '#', and its
            // length is the heading level.
            Regex headingRegEx = new(@"^(#{1,})\s+.*", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // These counters persist across the loop, so every document carries the numbering of
            // the latest heading above it; null means that level has not appeared under the
            // current parent.
            int? h1 = null;
            int? h2 = null;
            int? h3 = null;
            int? h4 = null;
            int? h5 = null;
            int? h6 = null;
            
            foreach (var section in sections)
            {
                // Front matter is neither stored nor counted in Sorting.
                if (section.IsMetadata == true)
                {
                    continue; // Ignore this...
                }
                
                // Update all parent headings
                if(section.IsHeading == true)
                {
                    Match m = headingRegEx.Match(section.Content);
                    if (m != null && m.Success)
                    {
                        // Get the heading value
                        int hValue = m.Groups[1].Length;
                        
                        // Update all parent headings
                        UpdateHeadings(hValue, ref h1, ref h2,  ref h3,  ref h4,  ref h5,  ref h6, section.Content);
                    }
                }
                // Heading sections are stored as documents too, carrying their own freshly updated
                // numbers. Sorting is the 1-based position among the stored sections.
                var document = new T()
                {
                    h1 = h1,
                    h2 = h2,
                    h3 = h3,
                    h4 = h4,
                    h5 = h5,
                    h6 = h6,
                    Content = section.Content,
                    Embedding = default,
                    Sorting = ++counter
                };

                // Only non-heading sections are coreferenced, and only when both a prompt and a
                // chat model are set.
                var coreferenced = section.IsHeading != true && CoReferencingPrompt!=null && EmbeddingGenerator.Settings?.ChatModel!=null
                    ? await CoReference(CoReferencingPrompt, EmbeddingGenerator.Settings, EmbeddingGenerator.Settings.ChatModel, section.Content)
                    : null;

                // With UseLLMToSplitLines the chat model first puts each sentence on a line of its
                // own; a failed call leaves the text as it was.
                var splitLines = UseLLMToSplitLines && section.IsHeading != true
                    ? await EmbeddingGenerator.SplitTextInLines(coreferenced ?? section.Content)
                    : null;

                // Text is taken from the split lines, else from the coreferenced text, else from
                // the raw content. It is broken on newlines and each line is trimmed, with empty
                // lines dropped. Each remaining line then becomes one or more token windows.
                var sectionToEmbed = (splitLines?.Combine("\n") ?? coreferenced ?? section.Content)
                                        .Split("\n")
                                        .Select(l => l.Slim())
                                        .Where(l => l.Length > 0)
                                        .ToList()
                                        .SelectMany(line =>
                                        {
                                            List<string> ret = new();
                                            var start = 0;
                                            // Windows step forward by windowSize minus the
                                            // 50-token overlap, so EmbeddingsMaxTokens must be
                                            // above 50 for start to advance. Example: a 2100-token
                                            // line with the default size starts windows at tokens
                                            // 0, 950 and 1900.
                                            var windowSize = EmbeddingsMaxTokens ?? 1000;
                                            var overlap = 50;
                                            var tokenCount = TokenLimiter.Count(line);
                                            while(start < tokenCount)
                                            {
                                                var windowText = TokenLimiter.TruncateToMaxTokens(line,  windowSize, start);
                                                // An empty window ends this line early, even if
                                                // start is still below tokenCount.
                                                if (windowText.Length == 0)
                                                {
                                                    break;
                                                }
                                                ret.Add(windowText);
                                                start = start + (windowSize - overlap);
                                            }
                                            return ret;
                                        })
                                        .ToList();

                foreach(var text in sectionToEmbed)
                {
                    // Each window gets its own embedding, and all of them go into the one section
                    // document's Embedding list.
                    var embedding = await EmbeddingGenerator.GenerateEmbedding(text);
                    
                    (document.Embedding ??= new()).AddNotNull(embedding);
                }

                // Store the vector info
                VectorRepo.StoreEmbedding(document);
            }
        }

        /// <summary>
        /// Any exception, including one from malformed or null JSON, is turned into a null result.
        /// </summary>
        public virtual TO TryDeserializeObject<TO>(string json) where TO : class
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<TO>(json)!;
            }
            catch
            {
                return default;
            }
        }
        
        /// <summary>
        /// The nearest chunks are grouped by their h1/h2 pair, and groups are ordered by those
        /// numbers. Each pair is expanded through VectorRepo.Find, so the answer contains whole
        /// subsections joined by newlines rather than only the matched chunks. A pair hit several
        /// times appears once.
        /// </summary>
        public virtual async Task<string> Query(string query)
        {
            // Build an embedding for that query
            var queryEmbedding = await EmbeddingGenerator.GenerateEmbedding(query);

            // Search for the best chunks in the DB
            var results = VectorRepo.SearchNearest(queryEmbedding);

            return results
                .GroupBy(m => new { h1 = m.h1, h2 = m.h2})
                .OrderBy(m => m.Key.h1)
                .ThenBy(m => m.Key.h2)
                .SelectMany(g => VectorRepo.Find(g.Key.h1, g.Key.h2))
                .Select(m => m.Content)
                .Combine("\n");
        }
        
        /// <summary>
        /// Only the repository is released here.
        /// </summary>
        public void Dispose()
        {
            VectorRepo?.Dispose();
        }
    }
}
