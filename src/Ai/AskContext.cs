using System.Globalization;
using System.Text;
using AICalc.Core.Financial;

namespace AICalc.Core.Ai;

/// <summary>
/// Builds the natural-language text an Ask submission sends to the model: the current question prefixed
/// with a compact account of the most recent exchanges, so follow-ups ("same again over 10 years", "and
/// for a second loan at 6.5%") can be resolved against what came before.
/// </summary>
public static class AskContext
{
    /// <summary>An Ask submission's total length cap, so context can't blow the model's context window.</summary>
    public const int MaxLength = 2000;

    /// <summary>How many prior exchanges are kept — only the most recent ones are resent.</summary>
    public const int MaxExchanges = 4;

    /// <summary>Longest length a quoted user question is summarised at — keeps the context compact.</summary>
    private const int MaxQuoted = 300;

    /// <summary>Appended to the Ask text after a <see cref="AskKind.Clarify"/> reply, so the model
    /// resolves the user's next question as the answer to that one rather than asking again.</summary>
    public const string JustAskedNote =
        "(Your last reply was a question. Answer now with your best reading of this reply; don't ask again"
        + " unless a number is still missing.)";

    /// <summary>The text sent for <paramref name="question"/>: the current input, prefixed by the user's
    /// currency (if known) and a summary of the most recent exchanges whose replies are worth carrying
    /// forward.</summary>
    public static string Build(IReadOnlyList<AskExchange> earlier, string question, string? currency = null)
    {
        // A null currency omits the line entirely rather than sending an empty value.
        var header = currency is null ? "" : $"The user's currency: {currency}\n";
        // Filtering before TakeLast means replies with nothing to describe don't use up the
        // MaxExchanges slots; four describable exchanges survive even if newer ones were skipped.
        var exchanges = earlier.Where(e => Describe(e.Reply) is not null).TakeLast(MaxExchanges)
            .Select(e => $"- User: {Quote(e.Question)}\n  {Describe(e.Reply)}").ToList();
        while (true)
        {
            // With no describable history the question goes out with no "Earlier in this chat"
            // block and no note.
            if (exchanges.Count == 0) return header + question;
            // The whole text is rebuilt on every pass because the length check needs the full
            // string, header and note included.
            var sb = new StringBuilder(header).Append("Earlier in this chat:\n");
            foreach (var line in exchanges) sb.Append(line).Append('\n');
            // The note is keyed to the very last exchange, not the kept ones, so it still appears
            // when that Clarify reply was dropped for length or when it is the only history.
            if (earlier.Count > 0 && earlier[^1].Reply is { Kind: AskKind.Clarify })
                sb.Append(JustAskedNote).Append('\n');
            sb.Append("New question: ").Append(question);
            // Drop the oldest exchange and retry while still over the cap; the current question alone is
            // always kept, so a single oversized one can still go through.
            if (sb.Length <= MaxLength) return sb.ToString();
            // Oldest first: exchanges are in chat order, so index 0 is the least relevant. When
            // the list empties, the loop returns the bare header and question even if that exceeds
            // MaxLength.
            exchanges.RemoveAt(0);
        }
    }

    /// <summary>What a reply did, summarised: the setup settled, the math written down, or say the model
    /// asked. <c>null</c> for a reply with nothing worth carrying forward.</summary>
    public static string? Describe(AskReply reply) => reply switch
    {
        { Kind: AskKind.Tvm, TvmValues: { } r, SolveFor: { } solveFor } =>
            $"You set up: TVM, solve {Name(solveFor)}, "
            + string.Join(", ", new[] { TvmVariable.N, TvmVariable.IY, TvmVariable.PV, TvmVariable.PMT, TvmVariable.FV }
                .Where(v => v != solveFor).Select(v => $"{Name(v)}={Num(Value(r, v))}"))
            + $", P/Y={Num(r.PY)}, C/Y={Num(r.CY)}{(r.Begin ? ", BGN" : ", END")}"
            + (reply.ExtraPayment is { } extra ? $", plus extraPayment={Num(extra)} on each payment" : ""),
        { Kind: AskKind.Calculate, Expression: { } expression } =>
            $"You set up: sum {expression}{(reply.Money ? " (money)" : "")}",
        { Kind: AskKind.Clarify, Question: { } asked } =>
            $"You asked: {Quote(asked)}",
        { Kind: AskKind.Help, Answer: { } answered } =>
            $"You explained: {Quote(answered)}",
        { Kind: AskKind.Explain, Steps: { } steps } =>
            "You explained the working: " + Quote(string.Join("; ",
                steps.Select(s => s.Expression is { } e ? $"{s.Text} ({e})" : s.Text))),
        _ => null,
    };

    /// <summary>A text, line breaks flattened and length capped, safe to embed in the request.</summary>
    private static string Quote(string text)
    {
        // Flattening line endings keeps each quoted text on its own "- User:" line, so it can't
        // break the one-exchange-per-item layout.
        text = text.ReplaceLineEndings(" ").Trim();
        // The cut can leave up to 301 characters; for example, a 450-character question becomes
        // its first 300 characters plus an ellipsis.
        return text.Length <= MaxQuoted ? text : text[..MaxQuoted] + "…";
    }

    /// <summary>The label the TVM card uses (I/Y, not IY).</summary>
    private static string Name(TvmVariable variable) => variable == TvmVariable.IY ? "I/Y" : variable.ToString();

    /// <summary>The value held in the given TVM slot.</summary>
    private static double Value(TvmInputs x, TvmVariable variable) => variable switch
    {
        TvmVariable.N => x.N,
        TvmVariable.IY => x.IY,
        TvmVariable.PV => x.PV,
        TvmVariable.PMT => x.PMT,
        _ => x.FV,
    };

    /// <summary>Ten significant digits, invariant separators.</summary>
    private static string Num(double value) => value.ToString("G10", CultureInfo.InvariantCulture);
}
