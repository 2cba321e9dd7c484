/*
 * Wraps an attribute list under the JSON name attributes; the list starts as null!.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class ConnectBody
{
    [JsonProperty("attributes")] 
    public UpdateAttributeBody[] Attributes { get; set; } = null!;
}
