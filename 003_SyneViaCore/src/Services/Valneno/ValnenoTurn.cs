namespace SyneVia.Core.Services.Valneno;

/// <summary>One turn of a conversation, sent to any brain.</summary>
public sealed record ValnenoTurn(bool FromUser, string Text);
