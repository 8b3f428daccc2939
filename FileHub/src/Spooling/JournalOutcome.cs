/*
 * Journal entry result, serialized by name: uploaded or failed.
 */
using System.Text.Json.Serialization;

namespace FileHub.Spooling;

[JsonConverter(typeof(JsonStringEnumConverter<JournalOutcome>))]
public enum JournalOutcome
{
    Uploaded = 0,
    Failed = 1,
}
