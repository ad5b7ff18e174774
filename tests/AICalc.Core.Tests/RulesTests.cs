/*
 * Pins down ExpressionEvaluator.Evaluate on decimal expressions, NumberParsing.TryParse on copied
 * numbers in several cultures, and PastedSum.TryRead on a copied sum. Each test makes one call
 * with inline data and checks either the value or that the input is refused.
 */
using System.Globalization;
using AICalc.Core.Ai;

namespace AICalc.Core.Tests;

public class ExpressionEvaluatorTests
{
    /// <summary>
    /// These cases fix the precedence rules. ^ groups from the right (2^(3^2) = 512), unary minus
    /// binds more loosely than ^ so -2^2 is -4, and - and / group from the left (10-4-3 = 3).
    /// Results are decimal, so 0.1 + 0.2 is exactly 0.3.
    /// </summary>
    [Theory]
    [InlineData("0.1 + 0.2", "0.3")]
    [InlineData("2 + 3 * 4", "14")]
    [InlineData("10 - 4 - 3", "3")]
    [InlineData("48 / 4 / 2", "6")]
    [InlineData("2 ^ 3 ^ 2", "512")]
    [InlineData("-2 ^ 2", "-4")]
    [InlineData("2 ^ -2", "0.25")]
    [InlineData("(-2) ^ 3", "-8")]
    [InlineData("4 ^ 0.5", "2")]
    [InlineData("-(2 + 3) * +2", "-10")]
    [InlineData("((1 + 2) * (3 + 4)) / .5", "42")]
    [InlineData("1.05 ^ 30", "4.3219423751506620091572881989")]
    public void WorksOutArithmetic(string expression, string expected) =>
        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), ExpressionEvaluator.Evaluate(expression));

    /// <summary>
    /// Refused cases cover malformed syntax, unknown names, division by zero, undefined powers such
    /// as a negative base with a fractional exponent, and literals or results beyond decimal's
    /// range of about 7.9e28.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    [InlineData("2 +")]
    [InlineData("2 3")]
    [InlineData("(2 + 3")]
    [InlineData("2 + 3)")]
    [InlineData("()")]
    [InlineData("1..2")]
    [InlineData("2 * x")]
    [InlineData("1 / 0")]
    [InlineData("1 / (0.5 - 0.5)")]
    [InlineData("0 ^ -1")]
    [InlineData("(-8) ^ 0.5")]
    [InlineData("10 ^ 29")]
    [InlineData("99999999999999999999999999999")]
    [InlineData("9 ^ 9 ^ 9")]
    [InlineData("2 ^ 100.5")]
    public void RefusesWithAnExpressionException(string expression) =>
        Assert.Throws<ExpressionException>(() => ExpressionEvaluator.Evaluate(expression));
}

public class PasteRulesTests
{
    /// <summary>
    /// Group separators follow the culture, including the two-digit groups of hi-IN in 12,34,567.
    /// </summary>
    [Theory]
    [InlineData("1,234,567.5", "en-US", "1234567.5")]
    [InlineData("1.234.567,5", "de-DE", "1234567.5")]
    [InlineData("+12", "en-US", "12")]
    [InlineData("1234", "de-DE", "1234")]
    [InlineData("12,34,567", "hi-IN", "1234567")]
    public void NumberParsingReadsACopiedNumber(string text, string culture, string expected)
    {
        Assert.True(NumberParsing.TryParse(text, CultureInfo.GetCultureInfo(culture), out decimal value));
        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), value);
    }

    /// <summary>
    /// In en-US the groups after the first must have three digits, so 1,2 and 1,2345 fail; a sign
    /// may only lead, and currency symbols and brackets are not read.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("1,2")]
    [InlineData("1,2345")]
    [InlineData("1,.5")]
    [InlineData("12-")]
    [InlineData("1e3")]                               // only the double overload takes an exponent
    [InlineData("(12)")]
    [InlineData("$12")]
    [InlineData("1.2.3")]
    public void NumberParsingRefuses(string? text) =>
        Assert.False(NumberParsing.TryParse(text, CultureInfo.GetCultureInfo("en-US"), out decimal _));

    /// <summary>
    /// The double overload refuses NaN, Infinity, and a value that overflows to infinity.
    /// </summary>
    [Theory]
    [InlineData("NaN")]
    [InlineData("Infinity")]
    [InlineData("1e999")]
    public void NumberParsingRefusesWhatIsNotFinite(string text) =>
        Assert.False(NumberParsing.TryParse(text, CultureInfo.InvariantCulture, out double _));

    [Fact]
    public void PastedSumGivesTheTotalAndTheShownText()
    {
        // In de-DE the comma is the decimal mark, and a trailing = is allowed. total holds the
        // invariant sum, and shown holds the same sum with comma grouping.
        Assert.True(PastedSum.TryRead(" 1.234,5 + -2 + 0,25= ", CultureInfo.GetCultureInfo("de-DE"), out var total, out var shown));
        Assert.Equal("1234.5 + -2 + 0.25", total);
        Assert.Equal("1,234.5 + -2 + 0.25", shown);
    }

    /// <summary>
    /// A sum needs at least two numbers joined by single operators, with at most a trailing = and
    /// no result after it.
    /// </summary>
    [Theory]
    [InlineData("5")]
    [InlineData("5 =")]
    [InlineData("5 +")]
    [InlineData("+ 5")]
    [InlineData("5 ++ 3")]
    [InlineData("5 + 3 = 8")]
    [InlineData("five + 3")]
    [InlineData(null)]
    public void PastedSumRefuses(string? text) =>
        Assert.False(PastedSum.TryRead(text, CultureInfo.GetCultureInfo("en-US"), out _, out _));
}
