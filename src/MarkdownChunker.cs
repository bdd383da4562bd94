using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using QuaraNo.Common.Collections;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing
{
    /// <summary>
    /// Splits markdown into heading, code-block, front-matter and text sections, and can further
    /// cut text into overlapping word chunks.
    /// </summary>
    public class MarkdownChunker
    {
        private const int MAX_CHUNK_SIZE = 1000;
        private const int OVERLAP_SIZE = 100; // Number of characters to overlap between chunks

        public class SectionModel
        {
            public bool? IsHeading { get; set; }
            public bool? IsCodeBlock { get; set; }
            public bool? IsMetadata { get; set; }
            public string Content { get; set; }
            public string Coreferenced { get; set; }
            public string Summary { get; set; }
            public List<string> Chunks { get; set; }
            
        }
        public virtual List<SectionModel> SplitMarkdownDocumentAndCreateChunks(string markdownContent)
        {
            // Split on structured markdown features
            var sections = SplitByStructure(markdownContent); 

            //Lines...
            foreach (var section in sections)
            {
                (section.Chunks ??= new()).AddRange(SplitLargeChunkOnWords(section.Content));
            }
            return sections;
        }
        
        public virtual List<SectionModel> SplitByStructure(string content)
        {
            var sections = new List<SectionModel>();

            // ignore this, not our problem:
            // # This title is very strange # <-- this is not a heading we treat it as a normal part of the original text.

            // Front matter is cut off at its closing "---" line, so text after it is a section of its own.
            string[] pieces = Regex.Split(content, @"(^#{1,6}\s.*$|```[\s\S]*?```|\A---[\s\S]*?^---[ \t]*\r?$)", RegexOptions.Multiline);

            SectionModel currentSection = null;

            foreach (var piece in pieces)
            {
                // Whitespace-only pieces between adjacent matches are dropped.
                if (string.IsNullOrEmpty(piece.Slim()))
                {
                    continue;
                }

                var isCodeBlock = piece.StartsWith("```");
                // A piece is a heading only when it is neither a code block nor front matter ("---").
                var isMetadata = piece.StartsWith("---");
                if (Regex.IsMatch(piece, @"^#{1,6}\s") || isCodeBlock || isMetadata)
                {
                    sections.Add(new SectionModel()
                    {
                        IsHeading = !isCodeBlock && !isMetadata,
                        IsCodeBlock = isCodeBlock,
                        IsMetadata = isMetadata,
                        Content = piece.Trim()
                    });

                    // Resetting here makes text after a heading or code block start a new section
                    // rather than append to the old one.
                    currentSection = null;
                }
                else
                {
                    if (currentSection == null)
                    {
                        sections.Add(currentSection = new());
                    }
                    currentSection.Content += piece;
                }
            }

            return sections;
        }
        
        
        public virtual List<string> SplitLargeChunkOnWords(string chunk)
        {
            return SplitLargeChunkOnWords(chunk, MAX_CHUNK_SIZE);
        }        
        public virtual List<string> SplitLargeChunkOnWords(string chunk, int chunkSize)
        {
            var subChunks = new List<string>();
            // Text within the limit is returned whole, with no trailing space added.
            if (chunk.Length <= chunkSize)
            {
                subChunks.Add(chunk);
                return subChunks;
            }

            var currentSubChunk = new StringBuilder();
            string[] words = chunk.Split(' ');
            int currentLength = 0;

            for (int i = 0, chunkStart = 0; i <= words.Length; i++)
            {
                // Flushes the current words when the next word would pass the size, or once at the
                // end; each flushed chunk ends with a space.
                if (i >= words.Length || currentLength + 1 + words[i].Length > chunkSize)
                {
                    // Ensure we do not exceed bounds
                    currentSubChunk.Clear();
                    for (int j = chunkStart; j < i; j++)
                    {
                        currentSubChunk.Append(words[j]).Append(" ");
                    }
                    subChunks.Add(currentSubChunk.ToString());

                    // Break if we reached the end of the word list
                    if (i >= words.Length)
                    {
                        break;
                    }

                    currentLength = 0;
                    int overlapLength = 0;
                    int previousStart = chunkStart;
                    // Calculate the overlap and find the starting point backwards within bounds
                    for (int j = i; j > chunkStart; j--)
                    {
                        if (overlapLength > 0)
                        {
                            overlapLength++; // Space between words
                        }
                        overlapLength += words[j].Length; // Add length of the word

                        // Check if we reached or exceeded the overlap size
                        if (overlapLength > OVERLAP_SIZE)
                        {
                            chunkStart = j;
                            break;
                        }
                    }

                    // Always move forward to avoid repeating the same chunk
                    if (chunkStart == previousStart)
                    {
                        chunkStart = i;
                    }

                    // Move the outer loop index back to start from chunkStart
                    i = chunkStart;
                }

                // Include the current word in the sub-chunk if within bounds
                if (i < words.Length)
                {
                    currentLength += words[i].Length + 1; // Account for space
                }
            }

            return subChunks;
        }
    }
}
