namespace AICalc.Core.Ai;

/// <summary>
/// One ASK exchange: the question asked and the reply it got.
/// </summary>
public sealed record AskExchange(string Question, AskReply Reply);
