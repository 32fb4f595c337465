/*
 * Turns an exception into an HTTP status and a JSON body of the form {"error": message}. It does
 * nothing once the response has started, because headers that are already sent cannot change.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan;

internal static class ApiResults
{
    public static async Task WriteErrorAsync(HttpContext context, Exception exception)
    {
        if (context.Response.HasStarted)
            return;

        // Arms are tested from top to bottom and include subclasses. So ArgumentNullException maps
        // to 400, and so does WriteBlockedException, being an InvalidOperationException.
        var status = exception switch
        {
            QuotaExceededException => StatusCodes.Status413RequestEntityTooLarge,
            UploadSuspendedException => 423,
            UnauthorizedAccessException => StatusCodes.Status403Forbidden,
            StorageConflictException => StatusCodes.Status409Conflict,
            FileNotFoundException or DirectoryNotFoundException => StatusCodes.Status404NotFound,
            ArgumentException or InvalidOperationException => StatusCodes.Status400BadRequest,
            BadHttpRequestException => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status500InternalServerError
        };

        // For a 500, a fixed text replaces the exception's own message.
        var message = status == StatusCodes.Status500InternalServerError
            ? "Se produjo un error interno. Consulta la aplicacion de escritorio."
            : SafeMessage(exception);

        context.Response.Clear();
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        var json = JsonSerializer.Serialize(new { error = message });
        await context.Response.WriteAsync(json);
    }

    public static string SafeMessage(Exception exception)
    {
        var text = exception.Message;
        // Long messages are cut, not rejected: a 450-character message keeps its first 300
        // characters.
        return text.Length <= 300 ? text : text[..300];
    }
}
