/*
 * Implements a pocket scientific calculator as a state machine that is driven by key-press
 * methods. Typed characters build the _entry string, which is parsed into _current. Functions,
 * constants, pastes and results replace the operand through ShowOperand, and _operandText records
 * how that operand reads in the expression line. Operators and parentheses push the operand and
 * operator into _tokens, and TryEvaluate re-reads those tokens with value and operator stacks to
 * show the running result, respecting precedence unless ChainMode is set. Any failure goes through
 * SetError, which empties the pending tokens; the next input that calls BeginInput clears the
 * error.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AICalc.Core.Ai;

namespace AICalc.Core;

/// <summary>
/// Binary operators kept in the token list; Precedence ranks Add and Subtract lowest, then
/// Multiply, Divide and Modulo, and puts every other member in the highest, right-associative tier.
/// </summary>
public enum ScientificOperator
{
    Add, Subtract, Multiply, Divide, Modulo, Power, Root, LogBase, Permutations, Combinations
}

/// <summary>
/// Unary functions that ApplyFunction runs on the current value, whether it was typed or is a
/// result.
/// </summary>
public enum ScientificFunction
{
    Square, Cube, SquareRoot, CubeRoot, Reciprocal, Abs, Factorial,
    TenToX, TwoToX, EToX, Log10, Ln,
    Sin, Cos, Tan, Asin, Acos, Atan, Sinh, Cosh, Tanh, Asinh, Acosh, Atanh
}

public enum ScientificConstant { Pi, E }
/// <summary>
/// Selects how TryCompute reads trigonometric arguments and reports inverse results; a full turn is
/// 360 degrees, 2π radians or 400 gradians.
/// </summary>
public enum AngleUnit { Degrees, Radians, Gradians }

/// <summary>Backend logic for the pocket scientific calculator.</summary>
public sealed partial class ScientificCalculator
{
    /// <summary>
    /// The pending calculation as text; after Equals or PasteSum it ends in " =" and stays until
    /// the next input clears it.
    /// </summary>
    public string Expression { get; private set; } = "";
    public AngleUnit AngleUnit { get; set; }
    /// <summary>
    /// When true, Reduce applies every pending operator before the next one, so 2 + 3 × 4 gives 20
    /// instead of 14.
    /// </summary>
    public bool ChainMode { get; set; }
    /// <summary>
    /// Null means the memory is empty, which MemoryRecall treats as nothing to recall.
    /// </summary>
    public double? Memory { get; private set; }
    public string? Error { get; private set; }
    public bool HasError => Error != null;
    public double Value => _current;
    /// <summary>
    /// While an error is set, its message takes the place of the number.
    /// </summary>
    public string Display => Error ?? _entry;
    public string FormattedDisplay => Error ?? SimpleCalculator.GroupDigits(_entry);
    public bool IsTyping => !_startNew && !HasError;
    /// <summary>
    /// Counts only unmatched parentheses, because CloseParen removes each closed group from
    /// _tokens.
    /// </summary>
    public int OpenParenCount => _tokens.Count(t => t is OpenParenToken);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private abstract record Token;
    /// <summary>
    /// Keeps the numeric value together with the text shown for it, such as "sqr(4)" or "(3 + 4)".
    /// </summary>
    private sealed record NumberToken(double Value, string Text) : Token;
    private sealed record OperatorToken(ScientificOperator Op) : Token;
    private sealed record OpenParenToken : Token;

    private readonly List<Token> _tokens = new();
    /// <summary>
    /// Display text of the operand, which may be a partial entry such as "12." or "3e+0".
    /// </summary>
    private string _entry = "0";
    private double _current;
    /// <summary>
    /// How the current operand reads in the expression line when a function, constant or closed
    /// group produced it; null means it is written as Format(_current).
    /// </summary>
    private string? _operandText;
    /// <summary>
    /// True when the next digit must replace the shown number instead of extending it.
    /// </summary>
    private bool _startNew = true;
    /// <summary>
    /// True when an operand follows the last pushed operator; when false, another operator press
    /// replaces that operator.
    /// </summary>
    private bool _hasOperand;
    /// <summary>
    /// Set after Equals or PasteSum so that the next action starts a new expression instead of
    /// extending the finished one.
    /// </summary>
    private bool _justEvaluated;

    public const int MaxInputDigits = 16;
    private const int MaxExponentDigits = 3;

    /// <summary>
    /// Appends a digit to the mantissa or the exponent, within MaxInputDigits and
    /// MaxExponentDigits, then reparses the entry.
    /// </summary>
    public void InputDigit(int digit)
    {
        if (digit is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(digit));
        BeginInput();
        string d = digit.ToString(Inv);
        // The exponent always starts as "e+" or "e-" followed by digits, so exp + 2 is the first
        // exponent digit.
        int exp = _entry.IndexOf('e');
        if (_startNew) { _entry = d; _startNew = false; }
        else if (exp >= 0)
        {
            // Exponent part: at most three digits (-999…999).
            var exponent = _entry[(exp + 2)..];
            // The "0" put there by InputExponent is a placeholder that the first digit replaces,
            // e.g. "3e+0" then 5 gives "3e+5".
            if (exponent == "0") _entry = _entry[..^1] + d;
            else if (exponent.Length < MaxExponentDigits) _entry += d;
        }
        else if (_entry == "0") _entry = d;
        else if (_entry == "-0") _entry = "-" + d;
        else if (CountDigits(_entry) < MaxInputDigits) _entry += d;
        // Typed digits never appear in Expression, because EnteredNumber clears _operandText; they
        // show there only once an operator pushes them as a token.
        EnteredNumber();
    }

    /// <summary>
    /// A fresh entry starts as "0."; a second point or a point after an exponent is ignored, and
    /// Parse drops a trailing point.
    /// </summary>
    public void InputDecimalPoint()
    {
        BeginInput();
        if (_startNew) { _entry = "0."; _startNew = false; }
        else if (!_entry.Contains('.') && !_entry.Contains('e') && CountDigits(_entry) < MaxInputDigits)
            _entry += ".";
        EnteredNumber();
    }

    /// <summary>
    /// Starts an exponent on the entry, or on the shown result after converting it back into an
    /// editable entry.
    /// </summary>
    public void InputExponent()
    {
        if (HasError || _entry.Contains('e')) return;
        if (_startNew)
        {
            BeginInput();
            _entry = Format(_current);
            // If the formatted result already has an exponent, nothing is added and _startNew
            // stays true, so the next digit replaces it.
            if (_entry.Contains('e')) return; // already in exponential form
            _startNew = false;
        }
        // E.g. "12." becomes "12e+0".
        _entry = _entry.TrimEnd('.') + "e+0"; // Start at power 0, entered as x10^0
        EnteredNumber();
    }

    /// <summary>
    /// Deletes the last character of a typed entry; after an evaluation it only clears the
    /// expression line and keeps the result, since the tokens are gone and _hasOperand is false.
    /// </summary>
    public void Backspace()
    {
        if (HasError) { Clear(); return; }
        if (_justEvaluated)
        {
            _justEvaluated = false;
            UpdateExpression();
            return;
        }
        if (_startNew) return;
        // A placeholder exponent is removed together with its "e+" or "e-" ("3e+0" becomes "3");
        // otherwise one character goes ("3e+15" becomes "3e+1").
        _entry = _entry.EndsWith("e+0") || _entry.EndsWith("e-0") ? _entry[..^3] : _entry[..^1];
        // When a backspace takes away the last exponent digit ("3e+5" becomes "3e+"), the "0"
        // placeholder is put back.
        if (_entry.EndsWith("e+") || _entry.EndsWith("e-")) _entry += "0";
        // Deleting down to a bare sign or a negative zero falls back to "0".
        if (_entry is "" or "-" or "-0") _entry = "0";
        EnteredNumber();
    }

    /// <summary>
    /// Negates the operand: a typed entry flips the exponent sign when it has an exponent and the
    /// leading minus otherwise, while a shown result becomes a new operand written as negate(...).
    /// </summary>
    public void ToggleSign()
    {
        if (HasError)
            return;

        if (_startNew)
        {
            if (_justEvaluated)
            {
                _justEvaluated = false;
                Expression = "";
            }

            if (_operandText != null)
                _operandText = $"negate({_operandText})";
            ShowOperand(-_current);
            UpdateExpression();
            return;
        }

        int exp = _entry.IndexOf('e');
        if (exp >= 0)
        {
            // The character after 'e' is always the exponent sign.
            char newSign = _entry[exp + 1] == '+' ? '-' : '+';
            _entry = _entry[..(exp + 1)] + newSign + _entry[(exp + 2)..];
        }
        else if (_entry.StartsWith('-')) _entry = _entry[1..];
        else if (_entry != "0") _entry = "-" + _entry;
        EnteredNumber();
    }

    /// <summary>
    /// Sets π or e as the operand; the symbol, not the digits, appears in the expression line.
    /// </summary>
    public void InsertConstant(ScientificConstant constant)
    {
        BeginInput();
        ShowOperand(constant == ScientificConstant.Pi ? Math.PI : Math.E);
        _operandText = constant == ScientificConstant.Pi ? "π" : "e";
        UpdateExpression();
    }

    /// <summary>Replace the operand with a pasted numeral, if the text reads as one.</summary>
    public bool Paste(string text) => Paste(text, CultureInfo.CurrentCulture);

    /// <summary>
    /// Leaves the state untouched when NumberParsing cannot read the text.
    /// </summary>
    public bool Paste(string text, CultureInfo culture)
    {
        if (!NumberParsing.TryParse(text, culture, out double value)) return false;
        BeginInput();
        _operandText = null;
        ShowOperand(value);
        UpdateExpression();
        return true;
    }

    /// <summary>
    /// Replace the calculation with a pasted "2+2 =" — the expression is worked
    /// out and shown completed, as if it had been typed and = pressed.
    /// </summary>
    public bool PasteSum(string text, CultureInfo culture)
    {
        // On a parse or evaluation failure the method returns false before Clear, so the current
        // calculation survives.
        if (!PastedSum.TryRead(text, culture, out var expression, out var display)) return false;
        double value;
        try { value = (double)ExpressionEvaluator.Evaluate(expression); }
        catch (ExpressionException) { return false; }
        Clear();
        Expression = display + " =";
        ShowOperand(value);
        // The result is shown as a finished answer, so a following operator or parenthesis starts
        // from it and an open parenthesis does not multiply it in.
        _hasOperand = false;
        _justEvaluated = true;
        return true;
    }

    /// <summary>
    /// Unlike the input methods, this does not call BeginInput, so while an error is shown the
    /// function is ignored.
    /// </summary>
    public void ApplyFunction(ScientificFunction function)
    {
        if (HasError) return;
        if (_justEvaluated)
        {
            _justEvaluated = false;
            Expression = "";
        }

        double x = _current;
        if (!TryCompute(function, x, out double result, out string? error))
        {
            SetError(error!);
            return;
        }

        // Nesting keeps the history visible: 4 then sqr gives "sqr(4)", and sqr again gives
        // "sqr(sqr(4))".
        _operandText = $"{FunctionName(function)}({_operandText ?? Format(x)})";
        ShowOperand(result);
        UpdateExpression();
    }

    /// <summary>
    /// Pushes the operand, shows the running value of the innermost open group, and then records
    /// the operator.
    /// </summary>
    public void SetOperator(ScientificOperator op)
    {
        if (HasError) return;
        if (_justEvaluated)
        {
            _justEvaluated = false;
            Expression = "";
        }

        // Pressing a second operator without a number in between swaps the operator: 2 + then ×
        // reads 2 ×.
        if (!_hasOperand && _tokens.Count > 0 && _tokens[^1] is OperatorToken)
        {
            _tokens[^1] = new OperatorToken(op);
            UpdateExpression();
            return;
        }

        _tokens.Add(CurrentOperandToken());
        // FindLastIndex returns -1 when no parenthesis is open, so the whole token list is
        // evaluated.
        int groupStart = _tokens.FindLastIndex(t => t is OpenParenToken) + 1;
        // Passing op as the next operator reduces only what binds at least as tightly: for 2 + 3
        // then ×, the + waits and 3 is shown, while for 2 + 3 × 4 then +, everything reduces to
        // 14.
        if (!TryEvaluate(_tokens.GetRange(groupStart, _tokens.Count - groupStart), op, ChainMode,
                         out double value, out string? error))
        {
            SetError(error!);
            return;
        }

        _tokens.Add(new OperatorToken(op));
        _operandText = null;
        ShowOperand(value);
        _hasOperand = false;
        UpdateExpression();
    }

    /// <summary>
    /// An open parenthesis after an operand implies multiplication, so 2 ( reads 2 × (.
    /// </summary>
    public void OpenParen()
    {
        if (HasError) return;
        if (_justEvaluated)
        {
            _justEvaluated = false;
            Expression = "";
            // Clearing _hasOperand keeps the finished result from being multiplied into the new
            // group.
            _hasOperand = false;
        }
        if (_hasOperand)
        {
            _tokens.Add(CurrentOperandToken());
            _tokens.Add(new OperatorToken(ScientificOperator.Multiply));
        }
        _tokens.Add(new OpenParenToken());
        _operandText = null;
        _hasOperand = false;
        _startNew = true;
        UpdateExpression();
    }

    /// <summary>
    /// Evaluates the innermost group fully and replaces it and its parenthesis with a single
    /// operand: 2 × ( 3 + 4 ) leaves tokens 2 × and operand 7, written "(3 + 4)".
    /// </summary>
    public void CloseParen()
    {
        if (HasError || OpenParenCount == 0) return;
        _tokens.Add(CurrentOperandToken());
        int parenIndex = _tokens.FindLastIndex(t => t is OpenParenToken);
        var group = _tokens.GetRange(parenIndex + 1, _tokens.Count - parenIndex - 1);
        if (!TryEvaluate(group, null, ChainMode, out double value, out string? error))
        {
            SetError(error!);
            return;
        }
        _tokens.RemoveRange(parenIndex, _tokens.Count - parenIndex);
        _operandText = $"({TokensText(group)})";
        ShowOperand(value);
        UpdateExpression();
    }

    public void Equals()
    {
        if (HasError) return;
        _tokens.Add(CurrentOperandToken());
        // Closing parentheses are added to the text for groups left open, and TryEvaluate closes
        // them by popping their markers.
        string expression = TokensText(_tokens) + new string(')', OpenParenCount);
        if (!TryEvaluate(_tokens, null, ChainMode, out double value, out string? error))
        {
            // On failure the expression is still shown with " =", so the error message appears
            // next to the input that caused it.
            Expression = expression + " =";
            SetError(error!);
            return;
        }
        _tokens.Clear();
        Expression = expression + " =";
        _operandText = null;
        ShowOperand(value);
        _hasOperand = false;
        _justEvaluated = true;
    }

    /// <summary>
    /// Resets only the operand to 0 and keeps the pending tokens; the 0 counts as an operand, and
    /// the next digit replaces it through the "0" case in InputDigit.
    /// </summary>
    public void ClearEntry()
    {
        if (HasError || _justEvaluated)
        {
            Clear();
            return;
        }

        _entry = "0";
        _current = 0;
        _operandText = null;
        _startNew = false;
        _hasOperand = true;
        UpdateExpression();
    }

    /// <summary>
    /// Resets the calculation and any error; Memory, AngleUnit and ChainMode are kept.
    /// </summary>
    public void Clear()
    {
        _tokens.Clear();
        _entry = "0";
        _current = 0;
        _operandText = null;
        _startNew = true;
        _hasOperand = false;
        _justEvaluated = false;
        Expression = "";
        Error = null;
    }

    // MARK: Percent

    public void Percent()
    {
        if (HasError) return;
        if (_justEvaluated)
        {
            _justEvaluated = false;
            Expression = "";
        }

        // When the left operand cannot be worked out, this plain x / 100 value is used.
        double value = _current / 100;
        // After + or −, percent is taken of the left operand (the running total before the
        // operator), so 200 + 10 % gives 20; otherwise it is just x / 100.
        if (_tokens.Count >= 2
            && _tokens[^1] is OperatorToken { Op: ScientificOperator.Add or ScientificOperator.Subtract } last
            && TryEvaluate(_tokens.GetRange(0, _tokens.Count - 1), last.Op, ChainMode, out double left, out _))
        {
            value = left * _current / 100;
        }
        // Multiplying by the left operand can overflow even though both factors are finite.
        if (double.IsInfinity(value)) { SetError("Overflow"); return; }
        _operandText = Format(_current) + "%";
        ShowOperand(value);
        UpdateExpression();
    }

    /// <summary>
    /// Takes a value from outside as the new operand; NaN and infinities are ignored.
    /// </summary>
    public void Load(double value)
    {
        if (!double.IsFinite(value)) return;
        BeginInput();
        _operandText = null;
        ShowOperand(value);
        UpdateExpression();
    }

    /// <summary>
    /// Each memory action sets _startNew so that the next digit begins a new number instead of
    /// extending the stored one.
    /// </summary>
    public void MemoryStore() { if (!HasError) { Memory = _current; _startNew = true; } }
    public void MemoryAdd() { if (!HasError) { Memory = (Memory ?? 0) + _current; _startNew = true; } }
    public void MemorySubtract() { if (!HasError) { Memory = (Memory ?? 0) - _current; _startNew = true; } }
    public void MemoryClear() => Memory = null;

    /// <summary>
    /// A saved value that is not finite is discarded, leaving the memory empty.
    /// </summary>
    public void RestoreMemory(double? value) =>
        Memory = value is { } saved && double.IsFinite(saved) ? saved : null;
    public void MemoryRecall()
    {
        if (Memory is not { } value) return;
        // M+ or M− past the largest double leaves an infinite memory, recalled as an overflow.
        if (double.IsInfinity(value)) { SetError("Overflow"); return; }
        BeginInput();
        _operandText = null;
        ShowOperand(value);
        UpdateExpression();
    }

    /// <summary>
    /// Shared start of every action that supplies a new operand: an error is cleared, and a
    /// finished evaluation gives way to a fresh expression line.
    /// </summary>
    private void BeginInput()
    {
        if (HasError) Clear();
        if (_justEvaluated)
        {
            _justEvaluated = false;
            _startNew = true;
            Expression = "";
        }
    }

    /// <summary>A digit started or kept the entry — no function has been applied.</summary>
    private void EnteredNumber()
    {
        // Parse tolerates partial entries such as "12." and "3e+".
        _current = Parse(_entry);
        _operandText = null;
        _hasOperand = true;
        UpdateExpression();
    }

    /// <summary>
    /// The displayed text is regenerated from the value, and _startNew makes the next digit replace
    /// it.
    /// </summary>
    private void ShowOperand(double value)
    {
        _current = value;
        _entry = Format(value);
        _startNew = true;
        _hasOperand = true;
    }

    private NumberToken CurrentOperandToken() => new(_current, _operandText ?? Format(_current));

    private void UpdateExpression()
    {
        // Keeps the completed "… =" line until the next action resets _justEvaluated.
        if (_justEvaluated) return;
        var parts = new List<string>();
        if (_tokens.Count > 0) parts.Add(TokensText(_tokens));
        if (_operandText != null && _hasOperand) parts.Add(_operandText);
        Expression = parts.Count == 0 ? "" : string.Join(" ", parts);
    }

    /// <summary>
    /// Expression and _entry are left as they are; Display shows Error instead of the number.
    /// </summary>
    private void SetError(string message)
    {
        Error = message;
        _tokens.Clear();
        _operandText = null;
        _startNew = true;
        _hasOperand = false;
        _justEvaluated = false;
    }

    // MARK: - Expression evaluation

    /// <summary>Worked out as it is built, `ops` holds the unfinished work.</summary>
    private struct ExprState { public Stack<double> values; public Stack<Token> ops; public bool chain; }

    /// <summary>
    /// Writes the tokens with spaces between them, then joins each "(" to what follows it, giving
    /// "(3 + 4" and not "( 3 + 4".
    /// </summary>
    private static string TokensText(IEnumerable<Token> tokens) =>
        string.Join(" ", tokens.Select(t => t switch
        {
            NumberToken n => n.Text,
            OperatorToken o => Symbol(o.Op),
            _ => "("
        })).Replace("( ", "(");

    private static int Precedence(ScientificOperator op) => op switch
    {
        ScientificOperator.Add or ScientificOperator.Subtract => 1,
        ScientificOperator.Multiply or ScientificOperator.Divide or ScientificOperator.Modulo => 2,
        _ => 3
    };

    /// <summary>
    /// Higher-tier operators group from the right: 2 ^ 3 ^ 2 is 2 ^ 9 = 512.
    /// </summary>
    private static bool IsRightAssociative(ScientificOperator op) => Precedence(op) == 3;

    /// <summary>
    /// Operator-precedence evaluation with two stacks, applying operators as they are read; a
    /// failure in any step stops evaluation and returns its message.
    /// </summary>
    private static bool TryEvaluate(IReadOnlyList<Token> tokens, ScientificOperator? nextOperator,
                                    bool chain, out double value, out string? error)
    {
        var s = new ExprState { chain = chain, values = new Stack<double>(), ops = new Stack<Token>() };
        value = 0;
        error = null;

        foreach (var token in tokens)
        {
            switch (token)
            {
                case NumberToken n:
                    s.values.Push(n.Value);
                    continue;

                case OpenParenToken:
                    s.ops.Push(token);
                    continue;

                case OperatorToken o:
                    while (Reduce(o.Op, ref s))
                        if (!ApplyTop(out error, ref s)) return false;
                    s.ops.Push(o);
                    continue;
            }
        }

        // With an incoming operator, only the work that must happen before it is done, and lower
        // operators stay pending; the result is whatever value is now on top.
        if (nextOperator is { } incoming)
        {
            while (Reduce(incoming, ref s))
                if (!ApplyTop(out error, ref s)) return false;
        }
        else
        {
            // With no incoming operator, everything is applied, and parenthesis markers are
            // dropped, which closes any unclosed group.
            while (s.ops.Count > 0)
            {
                if (s.ops.Peek() is OpenParenToken) { s.ops.Pop(); continue; }
                if (!ApplyTop(out error, ref s)) return false;
            }
        }

        // An empty token list evaluates to 0.
        value = s.values.Count > 0 ? s.values.Peek() : 0;
        return true;

        // True, while the operator on top should be applied before `incoming`.
        static bool Reduce(ScientificOperator incoming, ref ExprState s)
        {
            // An open-parenthesis marker or an empty stack stops reduction, so work never crosses
            // a group boundary.
            if (!s.ops.TryPeek(out var top) || top is not OperatorToken o) return false;
            return s.chain
                || Precedence(o.Op) > Precedence(incoming)
                || (Precedence(o.Op) == Precedence(incoming) && !IsRightAssociative(incoming));
        }

        static bool ApplyTop(out string? error, ref ExprState s)
        {
            // The right operand is on top of the value stack, so b is popped before a; swapping
            // them would reverse subtraction, division and powers.
            var operatorToken = (OperatorToken)s.ops.Pop();
            double b = s.values.Pop();
            double a = s.values.Pop();
            if (!TryApply(a, operatorToken.Op, b, out double result, out error)) return false;
            s.values.Push(result);
            return true;
        }
    }

    /// <summary>
    /// Computes one binary step; NaN and infinite results are turned into messages by Check.
    /// </summary>
    private static bool TryApply(double a, ScientificOperator op, double b, out double result, out string? error)
    {
        error = null;
        result = op switch
        {
            ScientificOperator.Add => a + b,
            ScientificOperator.Subtract => a - b,
            ScientificOperator.Multiply => a * b,
            ScientificOperator.Divide => b == 0 ? double.NaN : a / b,
            ScientificOperator.Modulo => b == 0 ? double.NaN : a % b,
            ScientificOperator.Power => Math.Pow(a, b),
            ScientificOperator.Root => NthRoot(a, b),
            ScientificOperator.LogBase => a > 0 && b > 0 && b != 1 ? Math.Log(a) / Math.Log(b) : double.NaN,
            ScientificOperator.Permutations => Permutations(a, b, false),
            ScientificOperator.Combinations => Permutations(a, b, true),
            _ => double.NaN
        };

        // Setting the message before Check keeps division by zero from being reported as "Invalid
        // input"; 0 ÷ 0 gets its own message.
        if (op is ScientificOperator.Divide or ScientificOperator.Modulo && b == 0)
            error = a == 0 ? "Result is undefined" : "Cannot divide by zero";
        return Check(ref result, ref error);
    }

    /// <summary>Odd roots of negative numbers are defined; all others are not.</summary>
    private static double NthRoot(double a, double b)
    {
        // Reads as a yroot b, the b-th root of a.
        if (b == 0) return double.NaN;
        // Only whole odd b passes this test: -8 yroot 3 gives -2, while -16 yroot 4 reaches
        // Math.Pow and gives NaN.
        if (a < 0 && Math.Abs(b % 2) == 1) return -Math.Pow(-a, 1 / b);
        double root = Math.Pow(a, 1 / b);
        double rounded = Math.Round(root);
        // Snaps results that are off from a whole number by rounding noise, e.g. a cube root of 27
        // that comes out a hair above 3 becomes exactly 3 once 3^3 == 27 is confirmed.
        return rounded != 0 && Math.Pow(rounded, b) == a ? rounded : root;
    }

    /// <summary>
    /// Instance method because the trigonometric cases depend on AngleUnit.
    /// </summary>
    private bool TryCompute(ScientificFunction function, double x, out double result, out string? error)
    {
        error = null;
        result = function switch
        {
            ScientificFunction.Square => x * x,
            ScientificFunction.Cube => x * x * x,
            ScientificFunction.SquareRoot => x < 0 ? double.NaN : Math.Sqrt(x),
            ScientificFunction.CubeRoot => Math.Cbrt(x),
            ScientificFunction.Reciprocal => 1 / x,
            ScientificFunction.Abs => Math.Abs(x),
            ScientificFunction.Factorial => Factorial(x),
            ScientificFunction.TenToX => Math.Pow(10, x),
            ScientificFunction.TwoToX => Math.Pow(2, x),
            ScientificFunction.EToX => Math.Exp(x),
            ScientificFunction.Log10 => x <= 0 ? double.NaN : Math.Log10(x),
            ScientificFunction.Ln => x <= 0 ? double.NaN : Math.Log(x),
            ScientificFunction.Sin => Sin(x),
            ScientificFunction.Cos => Sin(AddQuarterTurn(x)),
            ScientificFunction.Tan => Tan(x),
            ScientificFunction.Asin => x is < -1 or > 1 ? double.NaN : FromRadians(Math.Asin(x)),
            ScientificFunction.Acos => x is < -1 or > 1 ? double.NaN : FromRadians(Math.Acos(x)),
            ScientificFunction.Atan => FromRadians(Math.Atan(x)),
            ScientificFunction.Sinh => Math.Sinh(x),
            ScientificFunction.Cosh => Math.Cosh(x),
            ScientificFunction.Tanh => Math.Tanh(x),
            ScientificFunction.Asinh => Math.Asinh(x),
            ScientificFunction.Acosh => x < 1 ? double.NaN : Math.Acosh(x),
            ScientificFunction.Atanh => x is <= -1 or >= 1 ? double.NaN : Math.Atanh(x),
            _ => double.NaN
        };

        // The reciprocal of zero is infinite, so this message has to be set before Check would
        // call it "Overflow".
        if (function == ScientificFunction.Reciprocal && x == 0) error = "Cannot divide by zero";
        else if (function == ScientificFunction.Factorial && double.IsPositiveInfinity(result)) error = "Overflow";
        return Check(ref result, ref error);
    }

    /// <summary>
    /// Shared result check: NaN becomes "Invalid input", an infinity "Overflow", and an earlier
    /// message wins over both.
    /// </summary>
    private static bool Check(ref double result, ref string? error)
    {
        if (error == null && double.IsNaN(result)) error = "Invalid input";
        if (error == null && double.IsInfinity(result)) error = "Overflow";
        if (error != null) return false;
        // result == 0 is true for -0.0 as well, and assigning the literal stores positive zero.
        if (result == 0) result = 0; // Drop negative zero.
        return true;
    }

    private static double Permutations(double n, double r, bool combinations)
    {
        // Both arguments must be whole, non-negative numbers with r no larger than n; otherwise
        // the result is invalid.
        if (n < 0 || r < 0 || n != Math.Floor(n) || r != Math.Floor(r) || r > n) return double.NaN;
        double counted = 1;
        // n nCr r equals n nCr (n − r), and the smaller of the two keeps the partial products below
        // the result.
        if (combinations) r = Math.Min(r, n - r);
        // Dividing step by step by i + 1 keeps the nCr partial products small; each step is a whole
        // number, so Math.Round removes its rounding before it builds up, e.g. 5 nCr 2 = 5/1 × 4/2
        // = 10. Once the product overflows it stays infinite, so the loop stops there.
        for (double i = 0; i < r && !double.IsInfinity(counted); i++) counted = Math.Round(counted * ((n - i) / (combinations ? i + 1 : 1)));
        // For permutations no division happens: 5 nPr 2 = 5 × 4 = 20.
        return counted;
    }

    private static double Factorial(double x)
    {
        if (x < 0 || x != Math.Floor(x)) return double.NaN;
        // 170! is the largest factorial a double can hold, so any larger argument is reported as
        // overflow without running the loop.
        if (x > 170) return double.PositiveInfinity;
        double result = 1;
        // 0! and 1! skip the loop and stay 1.
        for (int i = 2; i <= (int)x; i++) result *= i;
        return result;
    }

    // MARK: Angles

    private double ToDegrees(double x) => AngleUnit == AngleUnit.Gradians ? x * 9 / 10 : x;

    /// <summary>
    /// Moves an angle forward by a quarter turn in the current unit, so Sin can also serve as
    /// cosine.
    /// </summary>
    private double AddQuarterTurn(double x)
    {
        double quarterTurn = AngleUnit switch
        {
            AngleUnit.Degrees => 90,
            AngleUnit.Gradians => 100,
            _ => Math.PI / 2
        };
        return x + quarterTurn;
    }

    /// <summary>sin, cos and tan return exact values on key angles.</summary>
    private double Sin(double x)
    {
        if (AngleUnit != AngleUnit.Radians)
        {
            // Degrees and gradians are brought into 0 to 360 so that key angles match exactly,
            // e.g. -30° becomes 330° and gives -0.5.
            double degrees = ToDegrees(x) % 360;
            if (degrees < 0) degrees += 360;
            switch (degrees)
            {
                case 0 or 180: return 0;
                case 90: return 1;
                case 270: return -1;
                case 30 or 150: return 0.5;
                case 210 or 330: return -0.5;
            }
        }
        // Radians and angles that are not key angles fall through to Math.Sin; values below 1e-15
        // snap to zero, so sin π shows 0 instead of about 1.2e-16.
        double result = Math.Sin(ToRadians(x));
        return Math.Abs(result) < 1e-15 ? 0 : result;
    }

    private double ToRadians(double x) => AngleUnit switch
    {
        AngleUnit.Degrees => x * Math.PI / 180,
        AngleUnit.Gradians => x * Math.PI / 200,
        _ => x
    };

    /// <summary>
    /// Turns an inverse trigonometric result into the current unit.
    /// </summary>
    private double FromRadians(double r) => AngleUnit switch
    {
        AngleUnit.Degrees => r * 180 / Math.PI,
        AngleUnit.Gradians => r * 200 / Math.PI,
        _ => r
    };

    /// <summary>
    /// At 90°, cos is exactly 0, so tan gives NaN and "Invalid input" instead of a huge finite
    /// number.
    /// </summary>
    private double Tan(double x)
    {
        double denominator = Sin(AddQuarterTurn(x));
        return denominator == 0 ? double.NaN : Sin(x) / denominator;
    }

    // MARK: - Formatting

    public static string Symbol(ScientificOperator op) => op switch
    {
        ScientificOperator.Add => "+",
        ScientificOperator.Subtract => "−",
        ScientificOperator.Multiply => "×",
        ScientificOperator.Divide => "÷",
        ScientificOperator.Modulo => "mod",
        ScientificOperator.Power => "^",
        ScientificOperator.Root => "yroot",
        ScientificOperator.LogBase => "log base",
        ScientificOperator.Permutations => "nPr",
        ScientificOperator.Combinations => "nCr",
        _ => ""
    };

    /// <summary>
    /// Trigonometric and hyperbolic functions have no case of their own and use their lowercased
    /// enum names, e.g. "asinh".
    /// </summary>
    private static string FunctionName(ScientificFunction f) => f switch
    {
        ScientificFunction.Square => "sqr",
        ScientificFunction.Cube => "cube",
        ScientificFunction.SquareRoot => "√",
        ScientificFunction.CubeRoot => "cuberoot",
        ScientificFunction.Reciprocal => "1/",
        ScientificFunction.Abs => "abs",
        ScientificFunction.Factorial => "fact",
        ScientificFunction.TenToX => "10^",
        ScientificFunction.TwoToX => "2^",
        ScientificFunction.EToX => "e^",
        ScientificFunction.Log10 => "log",
        ScientificFunction.Ln => "ln",
        _ => f.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// G15 keeps at most 15 significant digits, which hides most binary rounding noise: 0.1 + 0.2
    /// shows 0.3.
    /// </summary>
    public static string Format(double value)
    {
        // Also covers negative zero, so "-0" is never shown.
        if (value == 0) return "0";
        string text = value.ToString("G15", Inv);
        // The pattern removes leading zeros from the exponent and lowercases the E: "1E-05"
        // becomes "1e-5".
        return ExponentRegex().Replace(text, "e$1$2"); // "E+09" -> "e+9".
    }

    [GeneratedRegex("E([+-])0*(\\d)")]
    private static partial Regex ExponentRegex();

    /// <summary>
    /// Counts digits on both sides of the point, so the leading zero of "0.5" counts too.
    /// </summary>
    private static int CountDigits(string s) => s.Count(char.IsAsciiDigit);

    /// <summary>
    /// Reads an entry that may still be partial, such as "12." or "3e+".
    /// </summary>
    private static double Parse(string s)
    {
        s = s.TrimEnd('.');
        if (s.EndsWith("e+") || s.EndsWith("e-")) s = s[..^2];
        double value = double.Parse(s, NumberStyles.Float, Inv);
        // An entry beyond the double range parses to infinity and is held at the largest finite
        // double of the same sign.
        return double.IsInfinity(value) ? (value > 0 ? double.MaxValue : double.MinValue) : value;
    }
}
