// Stand-in for the TiktokenSharp package, which no registry here serves. It holds only the members
// TokenLimiter calls and hands the tokenizing on to Microsoft.ML.Tokenizers.
using Microsoft.ML.Tokenizers;

namespace TiktokenSharp;

public class TikToken
{
    private readonly TiktokenTokenizer _tokenizer;

    private TikToken(TiktokenTokenizer tokenizer)
    {
        _tokenizer = tokenizer;
    }

    /// <summary>
    /// Loads an encoding by name, e.g. "cl100k_base"; an encoding whose data is not shipped throws.
    /// </summary>
    public static TikToken GetEncoding(string encodingName) => new(TiktokenTokenizer.CreateForEncoding(encodingName));

    public List<int> Encode(string text) => _tokenizer.EncodeToIds(text).ToList();

    public string Decode(List<int> tokens) => _tokenizer.Decode(tokens);
}
