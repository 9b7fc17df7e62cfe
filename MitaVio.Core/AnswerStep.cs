namespace MitaVio.Core;

/// <summary>One readable checklist answer step.</summary>
public sealed record AnswerStep(string Key, bool Answer);
