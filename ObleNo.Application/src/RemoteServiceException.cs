namespace ObleNo.Application;

/// <summary>
/// Base for failures of a remote service (the ObleNo API or a download host); the UI shows a
/// generic connection message for it.
/// </summary>
public class RemoteServiceException(string message, Exception? inner = null) : Exception(message, inner);
