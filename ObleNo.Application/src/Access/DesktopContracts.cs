/*
 * Declares a saved access credential with an enabled flag, and an exception carrying a workflow
 * message.
 */
using System.Text.Json;
using ObleNo.Application.Access;

namespace ObleNo.Application.Access;

/// <summary>Credencial de acceso guardada.</summary>
public sealed record SavedAccessCredential(string Account, string Password, bool Enabled);
public sealed class WorkflowException(string message) : Exception(message);
