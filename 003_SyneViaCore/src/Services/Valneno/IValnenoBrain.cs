/*
 * Declares a reply backend with a Label. ReplyAsync turns a system prompt and a list of
 * conversation turns into a reply string, and CheckAsync returns a string asynchronously, both
 * with cancellation.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Anthropic;
using Anthropic.Models.Messages;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace SyneVia.Core.Services.Valneno;

public interface IValnenoBrain
{
    string Label { get; }
    Task<string> ReplyAsync(string system, IReadOnlyList<ValnenoTurn> turns, CancellationToken cancellationToken);
    Task<string> CheckAsync(CancellationToken cancellationToken);
}
