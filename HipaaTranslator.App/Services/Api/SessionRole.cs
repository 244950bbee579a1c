/*
 * Session participant roles, written to and read from JSON as names.
 */
using System.Text.Json.Serialization;

namespace HipaaTranslator.App.Services.Api;

// ---------- Enums ----------
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SessionRole
{
    Host,
    Provider,
    Patient,
    Unknown,
}
