// Uses the library as the app does: keys pressed on the two calculators, a TVM solve, and an Ask reply read.
using System.Globalization;
using AICalc.Core;
using AICalc.Core.Ai;
using AICalc.Core.Financial;

var simple = new SimpleCalculator();
simple.InputDigit(0);
simple.InputDecimalPoint();
simple.InputDigit(1);
simple.SetOperator(BinaryOperator.Add);
simple.InputDigit(0);
simple.InputDecimalPoint();
simple.InputDigit(2);
simple.Equals();
Console.WriteLine($"Basic:      {simple.Expression} {simple.Display}");

var scientific = new ScientificCalculator();
scientific.InputDigit(2);
scientific.SetOperator(ScientificOperator.Add);
scientific.InputDigit(3);
scientific.SetOperator(ScientificOperator.Multiply);
scientific.InputDigit(4);
scientific.Equals();
Console.WriteLine($"Scientific: {scientific.Expression} {scientific.Display}");

// A 30-year loan of 200,000 at 6% a year, paid monthly: PV comes in, so the payment goes out.
var loan = new TvmInputs(N: 360, IY: 6, PV: 200_000, PMT: 0, FV: 0);
var payment = Tvm.Solve(TvmVariable.PMT, loan);
Console.WriteLine($"Loan:       PMT = {payment.ToString("F2", CultureInfo.InvariantCulture)}");

var reply = AskReply.Parse("""
    Here it is: {"kind": "expression", "summary": "Price after two years at 5%",
    "expression": "1000 * (1 + 0.05) ^ 2", "money": true, "currency": "usd",
    "assumed": ["Compounded yearly"], "followUps": ["Explain", "Over 10 years?"]}
    """);
Console.WriteLine($"Ask:        {reply.Kind}: {reply.Summary}");
Console.WriteLine($"            {reply.Expression} = {SimpleCalculator.FormatNumber(ExpressionEvaluator.Evaluate(reply.Expression!))} {reply.Currency}");
Console.WriteLine($"            assumed: {string.Join("; ", reply.Assumed)}; follow-ups: {string.Join("; ", reply.FollowUps)}");
