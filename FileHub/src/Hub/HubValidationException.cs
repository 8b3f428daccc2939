namespace FileHub.Hub;

/// <summary>
/// An operator input the hub refuses. The message is written for the operator: the API answers it
/// as a 400 and the CLI prints it.
/// </summary>
public sealed class HubValidationException(string message) : Exception(message);
