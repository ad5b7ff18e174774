namespace AICalc.Core.Ai;

/// <summary>The currency a reply names, kept only as an ISO 4217-style code.</summary>
public static class Currency
{
    /// <summary>Three ASCII letters, trimmed and upper-cased ("usd" gives "USD"); null for anything else.</summary>
    public static string? Clean(string? text)
    {
        var code = text?.Trim();
        return code is { Length: 3 } && code.All(char.IsAsciiLetter) ? code.ToUpperInvariant() : null;
    }
}
