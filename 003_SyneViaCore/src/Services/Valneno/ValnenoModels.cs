/*
 * Plain records of the Valneno assistant: a parsed chat line, a stored conversation message, a
 * stored memory, a reply to the user and the brain settings read from SettingsService.
 */
namespace SyneVia.Core.Services.Valneno;

/// <summary>One message of an exported WhatsApp chat.</summary>
public sealed record ChatEntry(DateTime At, string Sender, string Text);

/// <summary>One stored turn of the conversation with Valneno.</summary>
public sealed record ValnenoMessage(long Id, bool FromUser, string Text, string? Source, string? Mood, DateTimeOffset CreatedAt);

public sealed record ValnenoMemory(long Id, string Kind, string Content, DateTimeOffset CreatedAt);

/// <summary>Asleep is true when Valneno could not answer because its brain is asleep or unreachable.</summary>
public sealed record ValnenoReply(string Text, string Mood, IReadOnlyList<string> Actions, bool Asleep);

/// <summary>Provider is "local" (Ollama) or "anthropic".</summary>
public sealed record ValnenoBrainSettings
{
    public string Provider { get; init; } = "local";
    public string OllamaUrl { get; init; } = "http://localhost:11434";
    public string OllamaModel { get; init; } = "gemma3";
    public string AnthropicUrl { get; init; } = string.Empty;
    public string AnthropicModel { get; init; } = "claude-haiku-4-5";
    public string AnthropicKey { get; init; } = string.Empty;
}
