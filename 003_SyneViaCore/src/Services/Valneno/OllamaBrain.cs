/*
 * Sends a chat to a local Ollama server and returns the model's reply text, and checks that the
 * server answers and that the configured model is installed. ReplyAsync builds a non-streaming
 * /api/chat request from a system prompt and the conversation turns. It retries once without the
 * think option when the server rejects that option, then strips any think blocks from the answer.
 * CheckAsync reads /api/tags and compares the installed model names with the configured one. All
 * instances share one static HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVia.Core.Services.Valneno;

/// <summary>
/// Cerebro local usando Ollama (http://localhost:11434) con un modelo que el
/// usuario descarga por su cuenta (p.ej. `ollama pull gemma3`).
/// 
/// LIGERO: no se incluye ningún modelo de IA dentro de la app; toda la IA corre
/// en la maquina del usuario gracias a Ollama.
/// </summary>
public sealed class OllamaBrain : IValnenoBrain
{
    /// <summary>
    /// One client is shared across every instance so that connections are reused. The three-minute
    /// timeout applies to every call, CheckAsync included.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    private readonly string _baseUrl;
    private readonly string _model;
    private readonly int _keepAliveMinutes;
    private readonly int _contextTokens;
    private readonly double _temperature;
    private readonly int? _maxTokens;

    public OllamaBrain(string baseUrl, string model, int keepAliveMinutes = 10, int contextTokens = 8192, double temperature = 0.8, int? maxTokens = null)
    {
        // Trailing slashes are trimmed so that appending "/api/chat" gives a single slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _model = model;
        // Values below 1 are raised to 1, so keep_alive is never "0m" or negative.
        _keepAliveMinutes = Math.Max(1, keepAliveMinutes);
        _contextTokens = contextTokens;
        _temperature = temperature;
        _maxTokens = maxTokens;
    }

    public string Label => "Local · " + _model;

    public async Task<string> ReplyAsync(string system, IReadOnlyList<ValnenoTurn> turns, CancellationToken cancellationToken)
    {
        var messages = new List<object> { new { role = "system", content = system } };
        // The turns keep their order after the single system message. FromUser maps to the user
        // role, and every other turn maps to the assistant role.
        messages.AddRange(turns.Select(t => new { role = t.FromUser ? "user" : "assistant", content = t.Text }));

        var body = new Dictionary<string, object?>
        {
            ["model"] = _model,
            ["messages"] = messages,
            ["stream"] = false,
            ["think"] = false,
            ["keep_alive"] = _keepAliveMinutes + "m",
            ["options"] = _maxTokens is int maxTokens
                ? new { temperature = _temperature, num_ctx = _contextTokens, num_predict = maxTokens }
                : (object)new { temperature = _temperature, num_ctx = _contextTokens }
        };

        using var response = await Http.PostAsJsonAsync(_baseUrl + "/api/chat", body, cancellationToken).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The retry happens only on a failed status whose body mentions "think". Any other failure
        // throws with at most the first 200 characters of the body.
        if (!response.IsSuccessStatusCode && raw.Contains("think", StringComparison.OrdinalIgnoreCase))
        {
            // Versión vieja de Ollama que no entiende `think`:
            // reintentar sin el parámetro, solo en ese caso puntual.
            body.Remove("think");
            using var retry = await Http.PostAsJsonAsync(_baseUrl + "/api/chat", body, cancellationToken).ConfigureAwait(false);
            raw = await retry.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The retry is made only once, and if it also fails, the error text comes from the
            // retry's body.
            if (!retry.IsSuccessStatusCode) throw new InvalidOperationException("El cerebro local respondió con un error: " + Short(raw));
        }
        else if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("El cerebro local respondió con un error: " + Short(raw));
        }

        // A response with no message or no content yields an empty string rather than an error.
        var result = JsonSerializer.Deserialize<OllamaChatResponse>(raw);
        var text = result?.Message?.Content ?? string.Empty;
        // The lazy, single-line pattern removes each think block separately, even across line
        // breaks, so "<think>a\nb</think> Hi" returns "Hi".
        return ThinkBlock.Replace(text, string.Empty).Trim();
    }

    /// <summary>Comprueba que Ollama esté corriendo y que el modelo esté descargado. Devuelve null si todo OK.</summary>
    public async Task<string?> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await Http.GetAsync(_baseUrl + "/api/tags", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return "Ollama no responde correctamente.";
            var tags = await response.Content.ReadFromJsonAsync<OllamaTags>(cancellationToken).ConfigureAwait(false);
            var names = tags?.Models?.Select(m => m.Name ?? string.Empty).ToList() ?? new List<string>();
            // A model name with no tag is looked for both as "name:latest" and as the bare name,
            // so "model" matches "model:latest". A tagged name such as "model:7b" is matched only
            // exactly, ignoring case.
            var wanted = _model.Contains(':') ? _model : _model + ":latest";
            return names.Any(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(n, _model, StringComparison.OrdinalIgnoreCase))
                ? null
                : "Falta descargar el modelo «" + _model + "» en Ollama.";
        }
        catch (Exception)
        {
            // Any exception, including a refused connection, a timeout or a cancelled token, is
            // reported as Ollama not being installed or not open.
            return "Ollama no está instalado o no está abierto en este PC.";
        }
    }

    /// <summary>
    /// For example, a 500-character error body is cut to its first 200 characters.
    /// </summary>
    private static string Short(string text) => text.Length <= 200 ? text : text[..200];

    private static readonly System.Text.RegularExpressions.Regex ThinkBlock =
        new("<think>.*?</think>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// Only the reply text is read from the chat response; other fields are ignored during
    /// deserialization.
    /// </summary>
    private sealed class OllamaChatResponse
    {
        [JsonPropertyName("message")] public OllamaMessage? Message { get; set; }
    }

    private sealed class OllamaMessage
    {
        [JsonPropertyName("content")] public string? Content { get; set; }
    }

    private sealed class OllamaTags
    {
        [JsonPropertyName("models")] public List<OllamaModel>? Models { get; set; }
    }

    private sealed class OllamaModel
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
    }
}
