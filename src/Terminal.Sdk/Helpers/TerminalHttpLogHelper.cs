/*
 * Writes HTTP request and response log lines shaped like JSON through Serilog. Bodies and content
 * are cut to MaxContentLength characters and then JSON-encoded as strings, so quotes and newlines
 * cannot break the surrounding template; a null value is written as the literal null.
 * RedactOAuthTokenResponse replaces the token values in a JSON response with ***.
 */
using System;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Terminal.Sdk.Helpers;

internal static class TerminalHttpLogHelper
{
    private const int MaxContentLength = 4000;

    public static void LogRequest(ILogger logger, string method, string path, string? body = null)
    {
        logger.Information("\"{HttpMethod}\" {Path}", method, path);
        // Doubled braces are escapes for literal braces in a Serilog message template.
        logger.Information(
            "{{\"Resource\":\"{Path}\",\"Body\":{Body}}}",
            path,
            body == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(Truncate(body)));
    }

    public static void LogResponse(ILogger logger, TimeSpan elapsed, int statusCode, string? content, string responseUri, string? errorMessage = null)
    {
        logger.Information(
            "{{\"Time\":\"{Elapsed}\",\"StatusCode\":{StatusCode},\"Content\":{Content},\"ErrorMessage\":{ErrorMessage},\"ResponseUri\":\"{ResponseUri}\"}}",
            FormatElapsed(elapsed),
            statusCode,
            content == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(Truncate(content)),
            errorMessage == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(errorMessage),
            responseUri);
    }

    public static string RedactOAuthTokenResponse(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            // Null, empty or whitespace content comes back unchanged.
            return content!;
        }

        try
        {
            var obj = JObject.Parse(content);
            if (obj["access_token"] != null)
            {
                // Only tokens that are present get masked; all other fields keep their values.
                obj["access_token"] = "***";
            }

            if (obj["refresh_token"] != null)
            {
                obj["refresh_token"] = "***";
            }

            return obj.ToString(Newtonsoft.Json.Formatting.None);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // Content that fails to parse as a JSON object collapses entirely to ***, so no
            // unparsed text is passed on.
            return "***";
        }
    }

    private static string FormatElapsed(TimeSpan elapsed) =>
        elapsed.ToString(@"hh\:mm\:ss\.fffffff");

    private static string? Truncate(string? value)
    {
        // Example: a 4500-character body keeps its first 4000 characters plus an ellipsis. Text of
        // 4000 characters or fewer, and null or empty text, passes through unchanged.
        if (string.IsNullOrEmpty(value) || value!.Length <= MaxContentLength)
        {
            return value;
        }

        return value.Substring(0, MaxContentLength) + "…";
    }
}
