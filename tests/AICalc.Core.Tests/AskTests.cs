/*
 * Checks how AskReply.Parse turns a model's reply text into a typed reply, and how
 * AskContext.Build folds earlier exchanges into the next question. The parse tests feed JSON,
 * sometimes wrapped in chatter and a code fence. They compare the kind, the trimmed fields, the
 * de-duplicated lists and the fallback error messages. A TVM reply is then handed to Tvm.Solve and
 * an expression reply to ExpressionEvaluator.Evaluate, which shows the parsed values can be used
 * as they are. The context tests build a chat history with the Exchange helper and compare the
 * exact prompt text, including which exchanges are dropped to stay within the count and length
 * caps.
 */
using System.Globalization;
using AICalc.Core.Ai;
using AICalc.Core.Financial;

namespace AICalc.Core.Tests;

public class AskReplyTests
{
    /// <summary>
    /// A TVM reply with untidy values: a padded lowercase currency, a negative extra payment, P/Y
    /// of 4 with no C/Y, and assumptions and follow-ups that repeat or should be dropped;
    /// ReadsATvmReply checks each one after cleaning.
    /// </summary>
    private const string Loan = """
        {"kind": "tvm", "summary": "Monthly payment", "solveFor": "PMT", "currency": " eur ",
         "tvm": {"N": 360, "I/Y": 6, "PV": 200000, "FV": 0, "P/Y": 4, "BGN": true}, "extraPayment": -100,
         "assumed": ["Fixed rate", "fixed RATE", "No fees", "Monthly", "Fourth"], "followUps": ["Explain?", "Over 15 years"]}
        """;

    [Fact]
    public void ReadsATvmReply()
    {
        // The JSON sits inside a json code fence with words before and after it, so Parse has to
        // find the object within the surrounding text.
        var reply = AskReply.Parse("Sure! ```json\n" + Loan + "\n``` Hope that helps.");
        // The currency comes back trimmed and upper-cased, and the extra payment of -100 is read
        // as 100.
        Assert.Equal((AskKind.Tvm, TvmVariable.PMT, "EUR", 100d), (reply.Kind, reply.SolveFor, reply.Currency, reply.ExtraPayment));
        // C/Y is absent from the JSON, so it takes the P/Y of 4; PMT is 0 because it is the value
        // being solved, and BGN true becomes Begin.
        Assert.Equal(new TvmInputs(360, 6, 200_000, 0, 0, PY: 4, CY: 4, Begin: true), reply.TvmValues);
        // Five assumptions become three: "fixed RATE" repeats "Fixed rate" when case is ignored,
        // and "Fourth" falls outside the list that is kept.
        Assert.Equal(["Fixed rate", "No fees", "Monthly"], reply.Assumed);
        // "Explain?" is dropped while "Over 15 years" stays; ReadsAnExplanation drops "explain."
        // in the same way.
        Assert.Equal(["Over 15 years"], reply.FollowUps);
        // Solving PMT on the parsed inputs, quarterly with payments at the start of each period,
        // gives -2969.63 after rounding to cents.
        Assert.Equal(-2969.63, Math.Round(Tvm.Solve(reply.SolveFor!.Value, reply.TvmValues!.Value), 2));
    }

    [Fact]
    public void ReadsAnExpressionReplyAndWorksItOut()
    {
        // The kind is matched without regard to case, and "EXPRESSION" maps to AskKind.Calculate.
        var reply = AskReply.Parse("""{"kind": "EXPRESSION", "summary": "Growth", "expression": " 1000 * (1 + 0.05) ^ 2 ", "money": true, "currency": "dollars", "assumed": ["Yearly"]}""");
        // The expression is trimmed, and a currency word such as "dollars" that isn't a code is
        // read as null.
        Assert.Equal((AskKind.Calculate, "1000 * (1 + 0.05) ^ 2", true, null), (reply.Kind, reply.Expression, reply.Money, reply.Currency));
        Assert.Equal(["Yearly"], reply.Assumed);
        // 1000 × 1.05² = 1102.5 exactly in decimal, so the parsed expression is one the evaluator
        // accepts.
        Assert.Equal(1102.5m, ExpressionEvaluator.Evaluate(reply.Expression!));
    }

    [Theory]
    [InlineData("""{"kind": "clarify", "question": "Over how many years?", "assumed": ["x"]}""", AskKind.Clarify, "Over how many years?")]
    [InlineData("""{"kind": "help", "answer": " Press CPT. ", "open": "Worksheets"}""", AskKind.Help, "Press CPT.")]
    [InlineData("""{"kind": "unsupported"}""", AskKind.Unsupported, "That isn't a calculation AICalc can set up.")]
    [InlineData("""{"kind": "unsupported", "summary": "No graphs.", "followUps": ["Try"]}""", AskKind.Unsupported, "No graphs.")]
    [InlineData("""{"kind": "error", "summary": "Too vague."}""", AskKind.Error, "Too vague.")]
    public void ReadsTheOtherKinds(string json, AskKind kind, string text)
    {
        var reply = AskReply.Parse(json);
        Assert.Equal(kind, reply.Kind);
        // Each kind keeps its text in a different field: Question for clarify, Answer for help,
        // and Summary otherwise. An unsupported reply with no summary gets a fixed message.
        Assert.Equal(text, reply.Question ?? reply.Answer ?? reply.Summary);
        Assert.Empty(reply.Assumed);                                      // assumptions go only with TVM and expressions
        Assert.Empty(reply.FollowUps);
        // Only the help reply names a destination, which is read from "open" into
        // AskDestination.Worksheets.
        Assert.Equal(kind == AskKind.Help ? AskDestination.Worksheets : null, reply.Open);
    }

    [Fact]
    public void ReadsAnExplanation()
    {
        var reply = AskReply.Parse("""
            {"kind": "explain", "summary": "How", "steps": [1, {"text": " "}, {"text": "Rate per month", "expression": "6 / 12"},
             {"text": "Payment", "expression": "rm -rf"}], "followUps": ["explain.", "Again"]}
            """);
        // The bare number and the blank text are skipped. The last step keeps its text but loses
        // an expression that isn't arithmetic.
        Assert.Equal([new AskStep("Rate per month", "6 / 12"), new AskStep("Payment")], reply.Steps);
        // The follow-up "explain." is dropped here as well, so only "Again" is offered.
        Assert.Equal(["Again"], reply.FollowUps);
    }

    [Theory]
    [InlineData("I can't help with that.", AskReply.UnreadableMessage)]
    [InlineData("{not json}", AskReply.UnreadableMessage)]
    [InlineData("""{"kind": "poem"}""", AskReply.UnreadableMessage)]
    [InlineData("""{"kind": "clarify"}""", AskReply.UnreadableMessage)]
    [InlineData("""{"kind": "help", "answer": "  "}""", AskReply.UnreadableMessage)]
    [InlineData("""{"kind": "explain", "steps": [{"text": ""}]}""", AskReply.UnreadableMessage)]
    [InlineData("""{"kind": "expression", "expression": "2 + x"}""", AskReply.UnreadableMessage)]
    [InlineData("""{"kind": "tvm", "solveFor": "APR", "tvm": {}}""", AskReply.UnreadableMessage)]
    [InlineData("""{"kind": "tvm", "solveFor": "I/Y", "tvm": {"N": 360, "PV": 1, "PMT": "-5", "FV": 0}}""", AskReply.IncompleteMessage)]
    [InlineData("""{"kind": "error"}""", AskReply.UnreadableMessage)]
    public void UnreadableAndIncompleteReplies(string text, string message)
    {
        // Text with no JSON, an unknown kind, or a kind missing its required field all become an
        // Error reply carrying UnreadableMessage, and so does an unknown solveFor such as APR. A
        // TVM reply whose PMT arrives as the string "-5" gets IncompleteMessage instead.
        var reply = AskReply.Parse(text);
        Assert.Equal((AskKind.Error, message), (reply.Kind, reply.Summary));
    }

    [Fact]
    public void CutsLongAnswersAndSteps()
    {
        // A 1600-character answer is cut to MaxAnswerLength characters followed by an ellipsis.
        var reply = AskReply.Parse($$"""{"kind": "help", "answer": "{{new string('a', 1600)}}"}""");
        Assert.Equal(new string('a', AskReply.MaxAnswerLength) + "…", reply.Answer);
        var steps = string.Join(",", Enumerable.Repeat($$"""{"text": "{{new string('s', 400)}}"}""", 10));
        reply = AskReply.Parse($$"""{"kind": "explain", "steps": [{{steps}}]}""");
        // Ten 400-character steps are cut to MaxSteps steps. Each step keeps 300 characters plus
        // the ellipsis, which is why its length is 301.
        Assert.Equal(AskReply.MaxSteps, reply.Steps!.Count);
        Assert.Equal(301, reply.Steps[0].Text.Length);
    }
}

public class AskContextTests
{
    /// <summary>
    /// Pairs a question with its parsed reply, in the shape AskContext.Build reads from the chat
    /// history.
    /// </summary>
    private static AskExchange Exchange(string question, string reply) => new(question, AskReply.Parse(reply));

    /// <summary>
    /// There is no P/Y, C/Y or BGN here, so the expected context shows the defaults P/Y=12, C/Y=12
    /// and END.
    /// </summary>
    private static readonly AskExchange LoanAsked = Exchange("Payment on 200k at 6% for 30 years?",
        """{"kind": "tvm", "solveFor": "PMT", "tvm": {"N": 360, "I/Y": 6, "PV": 200000, "FV": 0}, "extraPayment": 50}""");

    private static readonly AskExchange SumAsked = Exchange("Add my bills", """{"kind": "expression", "expression": "120 + 80.5", "money": true}""");

    [Fact]
    public void CarriesEarlierExchangesIntoTheQuestion()
    {
        var clarify = Exchange("What about a second loan?", """{"kind": "clarify", "question": "At what rate?"}""");
        var failed = Exchange("Hmm", "no json here");
        // The failed exchange adds no line. Because the last exchange is a clarify question,
        // JustAskedNote goes before the new question, and "gbp" is written as GBP on the first
        // line.
        var text = AskContext.Build([LoanAsked, SumAsked, failed, clarify], "6.5%", Currency.Clean("gbp"));
        Assert.Equal("""
            The user's currency: GBP
            Earlier in this chat:
            - User: Payment on 200k at 6% for 30 years?
              You set up: TVM, solve PMT, N=360, I/Y=6, PV=200000, FV=0, P/Y=12, C/Y=12, END, plus extraPayment=50 on each payment
            - User: Add my bills
              You set up: sum 120 + 80.5 (money)
            - User: What about a second loan?
              You asked: At what rate?
            """.ReplaceLineEndings("\n") + "\n" + AskContext.JustAskedNote + "\nNew question: 6.5%", text);
    }

    [Fact]
    public void WithNothingToCarryTheQuestionGoesAlone() =>
        Assert.Equal("Hi", AskContext.Build([Exchange("?", """{"kind": "unsupported"}""")], "Hi"));

    [Fact]
    public void KeepsTheLatestExchangesWithinTheCaps()
    {
        var many = Enumerable.Range(1, 6).Select(i => Exchange($"Q{i}", $$"""{"kind": "expression", "expression": "{{i}} + 1"}""")).ToList();
        var text = AskContext.Build(many, "Next");
        // Of six exchanges, only Q3 to Q6 remain: the four latest are kept and the older ones are
        // dropped first.
        Assert.DoesNotContain("Q2", text);
        Assert.Contains("- User: Q3\n  You set up: sum 3 + 1\n", text);
        Assert.Contains("Q6", text);

        // Each of these is two quotes cut to 301 characters: only the latest three fit in 2,000.
        var answer = new string('a', 400);
        // Each question grows past 450 characters and each reply becomes a 400-character help
        // answer, so both are cut in the context.
        var wordy = many.Select(e => Exchange(e.Question + new string('.', 450), $$"""{"kind": "help", "answer": "{{answer}}"}""")).ToList();
        text = AskContext.Build(wordy, "Next");
        // The text fills most of MaxLength but never goes past it, which costs Q3 its place.
        Assert.InRange(text.Length, 1800, AskContext.MaxLength);
        Assert.DoesNotContain("Q3", text);
        // Q4 plus 298 dots makes 300 characters before the ellipsis. The answer is cut the same
        // way and shown after "You explained:".
        Assert.Contains("- User: Q4" + new string('.', 298) + "…\n  You explained: " + answer[..300] + "…\n", text);

        var huge = new string('x', 2500);
        // A 2500-character question already exceeds MaxLength, so no history is added and the
        // question is returned unchanged.
        Assert.Equal(huge, AskContext.Build(many, huge));
    }
}
