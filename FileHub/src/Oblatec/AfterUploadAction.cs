/*
 * Post-upload file handling choice, serialized as the lowercase strings leave, move and delete.
 */
using System.Text.Json.Serialization;

namespace FileHub.Oblatec;

[JsonConverter(typeof(JsonStringEnumConverter<AfterUploadAction>))]
public enum AfterUploadAction
{
    [JsonStringEnumMemberName("leave")]
    Leave = 0,

    [JsonStringEnumMemberName("move")]
    Move = 1,

    [JsonStringEnumMemberName("delete")]
    Delete = 2,
}
