/*
 * Counts and trims text by tokens using a TikToken encoding, cl100k_base unless another name is
 * given, with 2048 tokens as the default limit. Truncation encodes the text, keeps a window of
 * tokens and decodes that window back to a string.
 */
using TiktokenSharp;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing;



public class TokenLimiter
{
    protected readonly TikToken _tokenEncoder;
    protected const int OLLAMA_DEFAULT_MAX_TOKENS = 2048;

    public TokenLimiter() : this("cl100k_base") { }

    public TokenLimiter(string encoding)
    {
        _tokenEncoder = TikToken.GetEncoding(encoding);
    }

    public virtual string TruncateToMaxTokens(string input) => TruncateToMaxTokens(input, OLLAMA_DEFAULT_MAX_TOKENS);

    public virtual string TruncateToMaxTokens(string input, int maxTokens) => TruncateToMaxTokens(input, maxTokens, 0);

    public virtual string TruncateToMaxTokens(string input, int maxTokens, int start)
    {
        // Keeps tokens [start, start + maxTokens): with 10 tokens, start 4 and maxTokens 3, tokens
        // 4 to 6 are decoded; a start past the end gives an empty string.
        var tokens = _tokenEncoder.Encode(input).Take(new Range(start, start + maxTokens)).ToList();
        return _tokenEncoder.Decode(tokens);
    }

    public virtual bool ExceedsTokenLimit(string input) => ExceedsTokenLimit(input, OLLAMA_DEFAULT_MAX_TOKENS);

    /// <summary>
    /// The comparison is strict, so a text of exactly maxTokens tokens does not exceed the limit.
    /// </summary>
    public virtual bool ExceedsTokenLimit(string input, int maxTokens) => Count(input) > maxTokens;

    public virtual int Count(string input) => _tokenEncoder.Encode(input).Count;
}
