/*
 * Cloud brain for Valneno through the Anthropic Messages API. BaseUrl may point at any compatible
 * server (for example a local stand-in); CheckAsync returns null when a key and model are set.
 */
using Anthropic;
using Anthropic.Models.Messages;

namespace SyneVia.Core.Services.Valneno;

public sealed class AnthropicBrain(string apiKey, string model, string? baseUrl = null, int maxTokens = 1024) : IValnenoBrain
{
    public string Label => "Nube · " + model;

    public async Task<string> ReplyAsync(string system, IReadOnlyList<ValnenoTurn> turns, CancellationToken cancellationToken)
    {
        var client = string.IsNullOrWhiteSpace(baseUrl)
            ? new AnthropicClient { ApiKey = apiKey }
            : new AnthropicClient { ApiKey = apiKey, BaseUrl = baseUrl.TrimEnd('/') };
        var message = await client.Messages.Create(new MessageCreateParams
        {
            Model = model,
            MaxTokens = maxTokens,
            System = system,
            Messages = turns.Select(t => t.FromUser ? (MessageParam)new UserMessageParam { Content = t.Text } : new AssistantMessageParam { Content = t.Text }).ToList(),
        }, cancellationToken).ConfigureAwait(false);
        var text = string.Concat(message.Content.Select(b => b.TryPickText(out var block) ? block.Text : string.Empty));
        return text.Trim();
    }

    public Task<string?> CheckAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(
        string.IsNullOrWhiteSpace(apiKey) ? "Falta la clave de Anthropic."
        : string.IsNullOrWhiteSpace(model) ? "Falta el modelo de Anthropic." : null);
}
