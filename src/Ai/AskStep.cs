namespace AICalc.Core.Ai;

/// <summary>One step of a worked explanation: its text and, optionally, the expression it evaluates.</summary>
public sealed record AskStep(string Text, string? Expression = null);
