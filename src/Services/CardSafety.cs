namespace ImportMediaPro.Services;

/// <summary>The verdict on a card: whether it is safe to keep using, a one-line headline, and the reasons behind it.</summary>
public sealed record CardSafety(bool Safe, string Headline, IReadOnlyList<string> Reasons);
