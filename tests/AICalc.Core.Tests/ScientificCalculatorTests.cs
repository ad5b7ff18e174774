/*
 * Drives ScientificCalculator with key strings through the Keys helper and checks Display,
 * Expression, Value, Memory and the error text. Keys are pressed in order against one instance, so
 * later assertions depend on the state earlier presses leave: a pending operator, a finished =, or
 * an error that the next digit clears. ChainMode and AngleUnit are set in the initializer because
 * they change how the same keys are evaluated.
 */
using System.Globalization;

namespace AICalc.Core.Tests;

public class ScientificCalculatorTests
{
    /// <summary>
    /// With ChainMode off, × binds before +. With it on, each operator works on the running total,
    /// so 2+3*4 gives 5 × 4 = 20.
    /// </summary>
    [Theory]
    [InlineData("2+3*4=", false, "14", "2 + 3 × 4 =")]
    [InlineData("2+3*4=", true, "20", "2 + 3 × 4 =")]
    [InlineData("2+3*", false, "3", "2 + 3 ×")]          // × waits on + while it's typed
    [InlineData("2*3+", false, "6", "2 × 3 +")]
    [InlineData("2^3^2=", false, "512", "2 ^ 3 ^ 2 =")]  // powers group from the right
    [InlineData("2*(3+4)=", false, "14", "2 × (3 + 4) =")]
    [InlineData("2(3+1)=", false, "8", "2 × (3 + 1) =")] // 2( is 2 × (
    [InlineData("2*(3+4=", false, "14", "2 × (3 + 4) =")] // an open bracket closes at =
    [InlineData("10-+2=", false, "12", "10 + 2 =")]      // a second operator replaces the first
    [InlineData("200+10%=", false, "220", "200 + 10% =")]
    [InlineData("50+50+10%=", false, "110", "50 + 50 + 10% =")] // % of the running total
    [InlineData("50*10%=", false, "5", "50 × 10% =")]
    [InlineData("1.5E3", false, "1.5e+3", "")]
    [InlineData("2E~12+1=", false, "1.000000000002", "2e-12 + 1 =")]
    [InlineData("1100C1098=", false, "604450", "1100 nCr 1098 =")]
    [InlineData("54C22=", false, "780512175396135", "54 nCr 22 =")]
    public void KeysGiveTheDisplayAndExpression(string keys, bool chain, string display, string expression)
    {
        var calc = new ScientificCalculator { ChainMode = chain }.Press(keys);
        Assert.Equal(display, calc.Display);
        // An empty expected expression marks keys that end mid-entry, as with 1.5E3, so only the
        // display is checked.
        if (expression.Length > 0) { Assert.Equal(expression, calc.Expression); }
    }

    [Fact]
    public void ExponentEntryEditsAndBacksOut()
    {
        // A decimal point followed by E starts an exponent with a 0 placeholder, shown as 3e+0.
        var calc = new ScientificCalculator().Press("3.E");
        Assert.Equal("3e+0", calc.Display);
        calc.Press("45");
        // Value is divided by 1e40 to scale 3e45 down for the comparison.
        Assert.Equal((300000d, "3e+45"), (calc.Value / 1e40, calc.Display));
        // Two backspaces remove the exponent digits and return to the placeholder.
        calc.Backspace();
        calc.Backspace();
        Assert.Equal("3e+0", calc.Display);
        calc.Backspace();                                  // the placeholder goes with the e
        Assert.Equal("3", calc.Display);
    }

    [Theory]
    [InlineData(AngleUnit.Degrees, ScientificFunction.Sin, 30, 0.5)]
    [InlineData(AngleUnit.Degrees, ScientificFunction.Cos, 90, 0)]
    [InlineData(AngleUnit.Degrees, ScientificFunction.Sin, -90, -1)]
    [InlineData(AngleUnit.Gradians, ScientificFunction.Sin, 100, 1)]
    [InlineData(AngleUnit.Gradians, ScientificFunction.Cos, 400, 1)]
    [InlineData(AngleUnit.Radians, ScientificFunction.Sin, Math.PI, 0)]
    [InlineData(AngleUnit.Degrees, ScientificFunction.Asin, 1, 90)]
    [InlineData(AngleUnit.Gradians, ScientificFunction.Acos, 0, 100)]
    [InlineData(AngleUnit.Degrees, ScientificFunction.Tan, 45, 1)]
    [InlineData(AngleUnit.Radians, ScientificFunction.Cos, Math.PI, -1)]
    [InlineData(AngleUnit.Radians, ScientificFunction.Factorial, 5, 120)]
    [InlineData(AngleUnit.Radians, ScientificFunction.Log10, 1000, 3)]
    public void FunctionsInEachAngleUnit(AngleUnit unit, ScientificFunction function, double x, double expected)
    {
        // The angle unit changes the inputs to trig functions and the outputs of inverse ones;
        // factorial and log10 ignore it. The comparison is to 12 decimal places, so cos 90° and
        // sin π count as 0.
        var calc = new ScientificCalculator { AngleUnit = unit };
        calc.Load(x);
        calc.ApplyFunction(function);
        Assert.Equal(expected, calc.Value, 12);
    }

    [Fact]
    public void FunctionsAndConstantsWriteTheExpression()
    {
        var calc = new ScientificCalculator().Press("1+");
        calc.InsertConstant(ScientificConstant.Pi);
        calc.ApplyFunction(ScientificFunction.Square);
        // The function wraps the constant's symbol, so the expression reads sqr(π).
        Assert.Equal("1 + sqr(π)", calc.Expression);
        calc.Equals();
        Assert.Equal(1 + Math.PI * Math.PI, calc.Value, 12);

        calc.InsertConstant(ScientificConstant.E);
        calc.ApplyFunction(ScientificFunction.Ln);
        calc.ToggleSign();
        // ± after a function wraps the existing text in negate(), and ln(e) negated shows -1.
        Assert.Equal(("negate(ln(e))", "-1"), (calc.Expression, calc.Display));
        calc.Paste("9", CultureInfo.InvariantCulture);     // a pasted number drops the function text
        calc.Press("+");
        Assert.Equal("9 +", calc.Expression);
    }

    [Fact]
    public void Memory()
    {
        var calc = new ScientificCalculator().Press("5");
        // 5 is stored, 3 is added and 1 subtracted, leaving 7; later, 2 + MR = gives 9.
        calc.MemoryStore();
        calc.Press("3");                                   // a digit after MS starts a new entry
        calc.MemoryAdd();
        calc.Press("1");
        calc.MemorySubtract();
        Assert.Equal(7, calc.Memory);
        calc.Press("2+");
        calc.MemoryRecall();
        calc.Equals();
        Assert.Equal("9", calc.Display);
        calc.MemoryClear();
        calc.MemoryRecall();
        // After MC, MR leaves the display alone and Memory is null.
        Assert.Equal(("9", null), (calc.Display, calc.Memory));
        calc.Press("9E999");                               // clamped to the largest double
        calc.MemoryAdd();
        // Adding the largest double twice overflows, and recalling it shows Overflow.
        calc.MemoryAdd();
        calc.MemoryRecall();
        Assert.Equal("Overflow", calc.Display);
    }

    [Theory]
    [InlineData("0", ScientificFunction.Ln, "Invalid input")]
    [InlineData("171", ScientificFunction.Factorial, "Overflow")]
    [InlineData("0", ScientificFunction.Reciprocal, "Cannot divide by zero")]
    [InlineData("2~", ScientificFunction.SquareRoot, "Invalid input")]
    [InlineData("90", ScientificFunction.Tan, "Invalid input")]
    [InlineData("1000", ScientificFunction.EToX, "Overflow")]
    public void FunctionErrors(string keys, ScientificFunction function, string error)
    {
        var calc = new ScientificCalculator().Press(keys);
        // tan of 90 is refused, which holds only in degrees, the unit this test relies on.
        calc.ApplyFunction(function);
        Assert.Equal(error, calc.Display);
        // The next digit after an error starts a new entry and clears HasError.
        calc.Press("4");                                   // the next digit starts over
        Assert.Equal(("4", false), (calc.Display, calc.HasError));
    }

    /// <summary>
    /// 0/0 is undefined rather than a division by zero. In 1+5/0+ the error stays through the last
    /// key. In 1E200+%, the share is 1e200 × 1e200 / 100, which is past the double range.
    /// </summary>
    [Theory]
    [InlineData("5/0=", "Cannot divide by zero")]
    [InlineData("0/0=", "Result is undefined")]
    [InlineData("1+5/0+", "Cannot divide by zero")]
    [InlineData("3000000000P3000000000=", "Overflow")]
    [InlineData("1E200+%", "Overflow")]
    public void OperatorErrors(string keys, string error) =>
        Assert.Equal(error, new ScientificCalculator().Press(keys).Error);

    [Theory]
    [InlineData("1.234,5", "de-DE", 1234.5)]
    [InlineData("-1.5E3", "en-US", -1500)]
    public void PastesANumber(string text, string culture, double expected)
    {
        // The pasted number becomes the right operand of the pending 2 +.
        var calc = new ScientificCalculator().Press("2+");
        Assert.True(calc.Paste(text, CultureInfo.GetCultureInfo(culture)));
        calc.Equals();
        Assert.Equal(expected + 2, calc.Value);
    }

    [Fact]
    public void PastesASum()
    {
        var culture = CultureInfo.GetCultureInfo("en-US");
        var calc = new ScientificCalculator().Press("9*");
        // The sum replaces the pending 9 × entry and shows 4 with its own expression; later keys
        // continue from 4, so ×3 gives 12.
        Assert.True(calc.PasteSum("2+2 =", culture));
        Assert.Equal(("4", "2 + 2 ="), (calc.Display, calc.Expression));
        calc.Press("*3=");
        Assert.Equal("12", calc.Display);

        // Refused pastes return false and leave the display at 12.
        Assert.False(calc.Paste("NaN", culture));
        Assert.False(calc.PasteSum("2+", culture));
        Assert.Equal("12", calc.Display);
    }
}
