/*
 * Calls to the Oblatec service: registering the hub, creating or updating a FileAgent with its
 * initial config, reading an agent back, and ingesting a spooled file's payload.
 */
using FileHub.Spooling;

namespace FileHub.Oblatec;

public interface IInboxClient
{
    string HubName { get; }

    Task RegisterHubAsync(CancellationToken cancellationToken);

    Task UpsertFileAgentAsync(
        string id,
        string deviceSerial,
        string port,
        string status,
        FileAgentConfig initialConfig,
        CancellationToken cancellationToken);

    Task<DeviceDto> GetFileAgentAsync(string deviceId, CancellationToken cancellationToken);

    Task<IngestReceipt> IngestAsync(SpoolItem item, string payloadPath, CancellationToken cancellationToken);
}
