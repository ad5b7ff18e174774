using System.Text.Json;
using AICalc.Core.Financial;

namespace AICalc.Core.Ai;

public enum AskKind { Tvm, Calculate, Clarify, Help, Explain, Unsupported, Error }
public enum AskDestination { Simple, Scientific, Keypad, Worksheets }

/// <summary>What Ask says back. At most one of <see cref="Expression"/> and <see cref="TvmValues"/> is set.</summary>
public sealed record AskReply(
    AskKind Kind,
    string Summary,
    string? Question = null,
    string? Expression = null,
    TvmInputs? TvmValues = null,
    TvmVariable? SolveFor = null,
    string? Answer = null,
    AskDestination? Open = null,
    IReadOnlyList<AskStep>? Steps = null,
    bool Money = false)
{
    /// <summary>The most items kept in each of the assumed and follow-up lists.</summary>
    public const int MaxListItems = 3;

    public const int MaxAssumedLength = 60;
    public const int MaxFollowUpLength = 40;

    /// <summary>A definition answer's room. How-to steps run a sentence or two long, so this stops
    /// them being cut off halfway; it's still well short of an essay.</summary>
    public const int MaxAnswerLength = 1500;

    /// <summary>The most steps kept from an explanation. The list is free-form text that goes onto
    /// the screen, so it gets its own limit rather than riding on the parse.</summary>
    public const int MaxSteps = 8;

    /// <summary>The reply for when the text can't be read as one.</summary>
    public const string UnreadableMessage =
        "The answer from the AI couldn't be read. Please try again or reword your question.";

    /// <summary>The reply for when a time-value-of-money answer is missing one of the numbers it
    /// needs besides the unknown.</summary>
    public const string IncompleteMessage =
        "The AI missed one of the numbers. Please ask again, or include every amount in your question.";

    /// <summary>
    /// A quoted step longer than this is cut here and has an ellipsis added, so the shown text can
    /// run one character past the limit.
    /// </summary>
    private const int MaxQuotedStep = 300;

    public IReadOnlyList<string> Assumed { get; init; } = [];

    public IReadOnlyList<string> FollowUps { get; init; } = [];

    public double? ExtraPayment { get; init; }

    public string? Currency { get; init; }

    public static AskReply Error(string message)
        => new(AskKind.Error, message);

    public static AskReply Parse(string text)
    {
        var json = ExtractObject(text);
        // Nothing that looks like an answer: a model that talks back to the instruction instead
        // of following it gives a sentence with no object in it at all.
        if (json is null)
            return Error(UnreadableMessage);

        try
        {
            // The document is disposed at the end of the try, so every string taken from it must
            // be copied out before Parse returns; the with-expression below reads root inside the
            // same block.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var reply = ParseStructured(root);

            // Unsupported and error replies go out as they stand, with no assumed list, currency
            // or follow-ups attached.
            if (reply.Kind is AskKind.Unsupported or AskKind.Error)
                return reply;

            // Assumptions only go with a result the tool works out itself.
            var keep = reply.Kind is AskKind.Tvm or AskKind.Calculate;
            return reply with
            {
                Assumed = keep ? List(root, "assumed", MaxAssumedLength) : [],
                Currency = AICalc.Core.Ai.Currency.Clean(Text(root, "currency")),
                // The model sometimes offers "Explain it" even where the converter is about to show
                // the real breakdown, which is the same ask run twice. Taken out here rather than
                // left to the UI, so every caller gets the same list.
                FollowUps = List(root, "followUps", MaxFollowUpLength)
                    .Where(f => !f.TrimEnd('?', '.', '!').Equals("explain", StringComparison.OrdinalIgnoreCase))
                    .ToArray(),
            };
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so a parse failure becomes the standard unreadable
            // reply rather than reaching the caller.
            return Error(UnreadableMessage);
        }
    }

    private static AskReply ParseStructured(JsonElement root)
    {
        // An absent summary becomes empty so each kind can decide its own fallback wording.
        var summary = Text(root, "summary") ?? "";

        // The kind is matched case-insensitively, while solveFor and its values in ParseTvm must
        // match exactly.
        switch (Text(root, "kind")?.ToLowerInvariant())
        {
            case "tvm":
                return ParseTvm(root, summary);

            case "expression":
                return ParseExpression(root, summary);

            case "clarify":
                var question = Text(root, "question");
                // A clarify reply with no question has nothing to ask the user, so it is treated
                // as unreadable.
                return question is { Length: > 0 }
                    ? new AskReply(AskKind.Clarify, summary, Question: question)
                    : Error(UnreadableMessage);

            case "help":
                var answer = Text(root, "answer")?.Trim();
                if (answer is not { Length: > 0 })
                    return Error(UnreadableMessage);
                // Kept well clear of an essay: an answer past the limit is cut and marked as cut.
                return new AskReply(
                    AskKind.Help,
                    summary,
                    Answer: answer.Length <= MaxAnswerLength ? answer : answer[..MaxAnswerLength].TrimEnd() + "…",
                    Open: Text(root, "open")?.ToLowerInvariant() switch
                    {
                        "simple" => AskDestination.Simple,
                        "scientific" => AskDestination.Scientific,
                        "keypad" => AskDestination.Keypad,
                        "worksheets" => AskDestination.Worksheets,
                        _ => null,
                    });

            case "explain":
                return ParseExplain(root, summary);

            case "unsupported":
                return new AskReply(AskKind.Unsupported,
                    summary.Length > 0 ? summary : "That isn't a calculation AICalc can set up.");

            case "error":
                // A summary from the model is shown as the error message in preference to the
                // generic one.
                return Error(summary.Length > 0 ? summary : UnreadableMessage);
        }

        return Error(UnreadableMessage);
    }

    private static AskReply ParseTvm(JsonElement root, string summary)
    {
        var kind = Text(root, "solveFor") switch
        {
            "N" => TvmVariable.N,
            "I/Y" => TvmVariable.IY,
            "PV" => TvmVariable.PV,
            "PMT" => TvmVariable.PMT,
            "FV" => TvmVariable.FV,
            _ => (TvmVariable?)null,
        };

        if (kind is null || !root.TryGetProperty("tvm", out var tvm) || tvm.ValueKind != JsonValueKind.Object)
            return Error(UnreadableMessage);

        // TvmVariable.IY has to be mapped back to its JSON key "I/Y" by hand, since its name alone
        // would not match the key MissingField checks.
        var unknown = kind.Value == TvmVariable.IY ? "I/Y" : kind.Value.ToString();

        // Every value but the unknown has to be there: running with a gap filled in would be an
        // answer to a question that was never asked.
        if (new[] { "N", "I/Y", "PV", "PMT", "FV" }.Any(MissingField))
            return Error(IncompleteMessage);

        double? Number(string name)
            => tvm.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d) && double.IsFinite(d)
                ? d : null;

        bool MissingField(string key)
            => key != unknown && Number(key) is null;

        // A payments-per-year outside 1 to 365, absent or not a number falls back to 12;
        // compounding then defaults to whatever payments came out as, so a reply giving only P/Y =
        // 4 compounds quarterly too.
        var payments = Number("P/Y") is { } p && p is > 0 and <= 365 ? p : 12;
        var compounding = Number("C/Y") is { } c && c is > 0 and <= 365 ? c : payments;
        var inputs = new TvmInputs(
            N: Number("N") ?? 0,
            IY: Number("I/Y") ?? 0,
            PV: Number("PV") ?? 0,
            PMT: Number("PMT") ?? 0,
            FV: Number("FV") ?? 0,
            PY: payments,
            CY: compounding,
            Begin: tvm.TryGetProperty("BGN", out var bgn) && bgn.ValueKind == JsonValueKind.True);

        // The sign is dropped, and an amount under half a cent is left off, since it wouldn't
        // change a payoff and would read in the UI as though it did.
        var extraPayment = root.TryGetProperty("extraPayment", out var extra)
                           && extra.ValueKind == JsonValueKind.Number
                           && extra.TryGetDouble(out var e) && double.IsFinite(e)
                           && Math.Abs(e) >= 0.005
            ? Math.Abs(e) : (double?)null;
        return new AskReply(AskKind.Tvm, summary, TvmValues: inputs, SolveFor: kind) { ExtraPayment = extraPayment };
    }

    private static AskReply ParseExpression(JsonElement root, string summary)
    {
        var expression = CleanExpression(Text(root, "expression"));
        return expression is null
            ? Error(UnreadableMessage)
            : new AskReply(AskKind.Calculate, summary, Expression: expression, Money: IsMoney(root));
    }

    private static AskReply ParseExplain(JsonElement root, string summary)
    {
        if (!root.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array)
            return Error(UnreadableMessage);

        // Non-object entries and steps with blank text are skipped before Take, so up to MaxSteps
        // usable steps survive even when bad ones come first; a step whose expression fails
        // CleanExpression is kept with a null expression.
        var kept = steps.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object)
            .Select(e => (text: Text(e, "text")?.Trim(), expression: CleanExpression(Text(e, "expression"))))
            .Where(e => e.text is { Length: > 0 })
            .Take(MaxSteps)
            .Select(e => new AskStep(e.text!.Length <= MaxQuotedStep ? e.text : e.text![..MaxQuotedStep].TrimEnd() + "…", e.expression))
            .ToList();

        // A steps array that leaves nothing usable is treated the same as no steps at all.
        return kept.Count == 0
            ? Error(UnreadableMessage)
            : new AskReply(AskKind.Explain, summary, Steps: kept, Money: IsMoney(root));
    }

    /// <summary>An expression the calculator can take as it is: digits, the operators, powers,
    /// brackets, points and spaces, and nothing longer than 200 characters.</summary>
    private static string? CleanExpression(string? text)
    {
        var expression = text?.Trim();
        // The length limit runs on the trimmed text, so padding around a 200-character expression
        // doesn't push it out.
        return expression is { Length: > 0 and <= 200 }
               && expression.All(ch => char.IsAsciiDigit(ch) || "+-*/^(). ".Contains(ch))
            ? expression
            : null;
    }

    private static bool IsMoney(JsonElement root)
        => root.TryGetProperty("money", out var money) && money.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing or non-array property gives an empty list, and duplicates that differ only in case
    /// count once toward MaxListItems.
    /// </summary>
    private static IReadOnlyList<string> List(JsonElement root, string name, int maxLength)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Array
            ? element.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                // Each one goes onto the screen as its own bulleted line, so one that runs on
                // is dropped, and Take stops a model listing more than has been asked for.
                .Select(e => e.GetString()!.ReplaceLineEndings(" ").Trim())
                .Where(t => t.Length > 0 && t.Length <= maxLength)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxListItems)
                .ToArray()
            : [];

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>The part of the reply that can be told apart from the words around it. Models often
    /// add a sentence of explanation or a code fence, so everything outside the outer braces is
    /// dropped before anything tries to read it.</summary>
    private static string? ExtractObject(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // Taking the first opening brace and the last closing brace keeps nested objects whole,
        // but any stray brace in the surrounding prose widens the slice, and the JSON parse then
        // rejects it.
        return start < 0 || end <= start ? null : text[start..(end + 1)];
    }
}
