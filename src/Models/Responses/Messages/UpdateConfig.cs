/*
 * Pairs a config key with typed data, bound to the JSON names key and data. Data starts as null!
 * and stays null if the field is absent.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class UpdateConfig<TData> where TData : class
{
	[JsonProperty("key")] 
	public string? Key { get; set; }

	[JsonProperty("data")] 
	public TData Data { get; set; } = null!;
}
