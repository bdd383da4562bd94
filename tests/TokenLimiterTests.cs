/*
 * Pins TokenLimiter's counting, truncating and limit checks on a sentence the test expects to be
 * four tokens.
 */
using QuaraNo.Common.OpenLlm.DocumentIndexing;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing.Tests;

public class TokenLimiterTests
{
    private readonly TokenLimiter _limiter = new();

    [Fact]
    public void CountsTruncatesAndChecksTokens()
    {
        Assert.Equal(4, _limiter.Count("one two three four"));
        // The third argument is an offset. Skipping one token and keeping two gives " two three"
        // with its leading space, and an offset past the end gives an empty string.
        Assert.Equal(" two three", _limiter.TruncateToMaxTokens("one two three four", 2, 1));
        Assert.Equal("", _limiter.TruncateToMaxTokens("one two three four", 2, 10));
        // The limit is inclusive: four tokens exceed three but not four.
        Assert.True(_limiter.ExceedsTokenLimit("one two three four", 3));
        Assert.False(_limiter.ExceedsTokenLimit("one two three four", 4));
    }
}
