/*
 * Three-way switch, written in JSON as its name rather than as a number.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<Toggle>))]
public enum Toggle
{
    Default,
    Enabled,
    Disabled
}
