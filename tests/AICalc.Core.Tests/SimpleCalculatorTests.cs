/*
 * Drives SimpleCalculator, a decimal four-function calculator, with key strings and checks
 * Display, Expression, Value and error handling. It evaluates as it goes: each new operator folds
 * the pending one into a total, and = repeats the last operation. Keys are pressed against one
 * instance in sequence, so later assertions depend on earlier state.
 */
using System.Globalization;

namespace AICalc.Core.Tests;

public class SimpleCalculatorTests
{
    /// <summary>
    /// A fixed culture, so the paste and formatted-display tests don't depend on the machine's
    /// settings.
    /// </summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void AddsInDecimalAndRepeatsOnEquals()
    {
        var calc = new SimpleCalculator().Press("0.1+0.2=");
        Assert.Equal("0.3", calc.Display);
        Assert.Equal("0.1 + 0.2 =", calc.Expression);

        // A second = repeats + 0.2 on the result: 0.3 + 0.2 = 0.5.
        calc.Equals();
        Assert.Equal("0.5", calc.Display);
        Assert.Equal("0.3 + 0.2 =", calc.Expression);
    }

    /// <summary>
    /// % depends on the pending operator. With + or − it is that share of the left side (200+20%
    /// gives 40); with × or ÷ it is the plain fraction (20% gives 0.2). Entry keeps at most 16
    /// digits, so a 17th digit key is ignored.
    /// </summary>
    [Theory]
    [InlineData("2+3*", "5", "5 ×")]             // a second operator folds the first
    [InlineData("2+3*4=", "20", "5 × 4 =")]
    [InlineData("200+20%", "40", "200 +")]       // + and − take a share of the left side
    [InlineData("200+20%=", "240", "200 + 40 =")]
    [InlineData("200+20%+", "240", "240 +")]     // a computed right side folds too
    [InlineData("9+~+", "0", "0 +")]             // so does the total negated after an operator
    [InlineData("50*20%=", "10", "50 × 0.2 =")]  // × and ÷ take 20 % as 0.2
    [InlineData("2+3=7=", "7", "7 =")]           // a new number after = drops the repeat
    [InlineData("7=", "7", "7 =")]
    [InlineData("12345678901234567", "1234567890123456", "")]
    [InlineData("999.9999999999999=", "999.9999999999999", "999.9999999999999 =")] // sixteen digits just under 1000
    public void KeysGiveTheDisplayAndExpression(string keys, string display, string expression)
    {
        var calc = new SimpleCalculator().Press(keys);
        Assert.Equal(display, calc.Display);
        Assert.Equal(expression, calc.Expression);
    }

    /// <summary>
    /// Results show up to 16 significant digits; for example, √2 shows as 1.414213562373095.
    /// </summary>
    [Theory]
    [InlineData("2", UnaryOperator.SquareRoot, "1.414213562373095")]
    [InlineData("12", UnaryOperator.Square, "144")]
    [InlineData("3", UnaryOperator.Reciprocal, "0.3333333333333333")]
    public void OneValueKeys(string keys, UnaryOperator op, string display)
    {
        var calc = new SimpleCalculator().Press(keys);
        calc.ApplyUnary(op);
        Assert.Equal(display, calc.Display);
    }

    [Fact]
    public void ClearEntryBackspaceAndSign()
    {
        var calc = new SimpleCalculator().Press("5+123");
        calc.Backspace();
        // Backspace removes the last digit, 3, from the entry 123.
        Assert.Equal("12", calc.Display);
        calc.ToggleSign();
        Assert.Equal("-12", calc.Display);
        calc.Backspace();
        calc.Backspace();
        // Removing every digit of -12 leaves 0, not a bare minus sign.
        Assert.Equal("0", calc.Display);

        calc.Press("9");
        calc.ClearEntry();                    // C drops the entry, keeps "5 +"
        calc.Press("4=");
        // ClearEntry kept 5 +, so 4 = gives 9.
        Assert.Equal("9", calc.Display);

        calc.Backspace();                     // after = it only clears the expression line
        Assert.Equal(("9", ""), (calc.Display, calc.Expression));

        calc.Press("+1");
        calc.Clear();                         // AC forgets the pending + as well
        calc.Press("2=");
        Assert.Equal(("2", "2 ="), (calc.Display, calc.Expression));
    }

    /// <summary>
    /// Errors come from division by zero, from 0/0, and from results past decimal's range: sixteen
    /// nines squared is about 1e32, and the % share adds about 1e30.
    /// </summary>
    [Theory]
    [InlineData("5/0=", "Cannot divide by zero")]
    [InlineData("0/0=", "Result is undefined")]
    [InlineData("9999999999999999*9999999999999999=", "Overflow")]
    [InlineData("9999999999999999+9999999999999999%", "Overflow")]
    public void ErrorsStopTheRepeatAndClearOnTheNextKey(string keys, string error)
    {
        var calc = new SimpleCalculator().Press(keys);
        Assert.Equal(error, calc.Display);
        calc.Equals();                        // the failed step is not repeated
        Assert.Equal(error, calc.Display);
        calc.Press("3");
        Assert.Equal(("3", false), (calc.Display, calc.HasError));
    }

    [Theory]
    [InlineData("4~", UnaryOperator.SquareRoot, "Invalid input")]
    [InlineData("0", UnaryOperator.Reciprocal, "Cannot divide by zero")]
    [InlineData("9999999999999999*9999999999999=", UnaryOperator.Square, "Overflow")]
    public void OneValueKeyErrors(string keys, UnaryOperator op, string error)
    {
        var calc = new SimpleCalculator().Press(keys);
        calc.ApplyUnary(op);
        Assert.Equal(error, calc.Error);
    }

    [Theory]
    [InlineData("1,234.5", "en-US")]
    [InlineData("1.234,5", "de-DE")]
    [InlineData(" -1,234.5 ", "en-US", -1234.5)]
    public void PastesANumberInTheCulturesFormat(string text, string culture, double expected = 1234.5)
    {
        var calc = new SimpleCalculator().Press("7+");
        // The pasted number replaces the entry after 7 +, so = adds 7 to it.
        Assert.True(calc.Paste(text, CultureInfo.GetCultureInfo(culture)));
        Assert.Equal((decimal)expected, calc.Value);
        calc.Equals();
        Assert.Equal((decimal)expected + 7, calc.Value);
    }

    [Fact]
    public void PastesASum()
    {
        var calc = new SimpleCalculator().Press("5+");
        // Pasting a sum completes it: the expression ends with =, and FormattedDisplay shows the
        // total grouped for en-US.
        Assert.True(calc.PasteSum("600,000 + 52,000", EnUs));
        Assert.Equal("600,000 + 52,000 =", calc.Expression);
        Assert.Equal("652,000", calc.FormattedDisplay);
        calc.Press("1");                      // the finished sum isn't repeated into the next entry
        calc.Equals();
        Assert.Equal("1", calc.Display);
    }

    [Theory]
    [InlineData("abc")]
    [InlineData("")]
    [InlineData("1 2")]
    public void RefusedPasteLeavesTheDisplay(string text)
    {
        // A refused paste changes nothing: the entry 4 and the pending 3 + remain.
        var calc = new SimpleCalculator().Press("3+4");
        Assert.False(calc.Paste(text, EnUs));
        Assert.False(calc.PasteSum(text, EnUs));
        Assert.Equal(("4", "3 +"), (calc.Display, calc.Expression));
    }
}
