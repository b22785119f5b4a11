/*
 * Registration outcome; StatusCode zero means no request was sent.
 */
namespace ZaldaDor.Bridge.IdentityAgent;

public sealed record RegistrationResult(bool Ok, int StatusCode, string Response, string? RegistryIdentity);
