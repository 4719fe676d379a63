/*
 * Ready-call parameters, mapped from the JSON names autoLogin and storedSettingsBlob.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection;

public class ReadyParams
{
	[JsonPropertyName("autoLogin")]
	public bool AutoLogin;

	[JsonPropertyName("storedSettingsBlob")]
	public string StoredSettingsBlob;
}
