/*
 * Plain data holder for four optional strings describing the host machine and agent, with no
 * behavior of its own.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

internal sealed class RegistrationInfo
{
    public string? Hostname { get; set; }
    public string? Platform { get; set; }
    public string? RuntimeIdentifier { get; set; }
    public string? Version { get; set; }
}
