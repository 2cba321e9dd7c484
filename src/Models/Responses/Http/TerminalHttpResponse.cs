/*
 * Holds an HTTP status code, a success flag and the body text. The flag is set on its own, not
 * computed from StatusCode.
 */
namespace Terminal.Sdk.Models;

internal sealed class TerminalHttpResponse
{
	public int StatusCode { get; set; }
	public bool IsSuccessStatusCode { get; set; }
	public string? Content { get; set; }
}
