/*
 * Holds a resolved tenant's name, host and base URL; AgentUrl appends /agente without doubling a
 * trailing slash.
 */
namespace SoltaDor.Models;

public sealed class TenantInstance
{
    public required string InstanceName { get; init; }
    public required string Host { get; init; }
    public required string BaseUrl { get; init; }
    public string AgentUrl => $"{BaseUrl.TrimEnd('/')}/agente";
}
