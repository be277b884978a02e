namespace BoplAnimePack.Enhancements;

/// <summary>
/// State of the round-skip vote and the end-of-match recap. While the recap is open, mouse
/// rebinds are suppressed.
/// </summary>
public static class VoteSkipAndRecapHost
{
    public static bool IsRecapOpen { get; set; }
}
