/*
 * Internal model for a token response that keeps only the access_token text and the expires_in
 * integer. Json.NET ignores any other fields by default.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Services;

internal class KeycloackToken
{
    [JsonProperty("access_token")] 
    public string AccessToken { get; set; } = null!;
    
    [JsonProperty("expires_in")] 
    public int ExpiresIn { get; set; }
}
