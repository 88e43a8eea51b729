namespace BriviNor;

/// <summary>
/// A phone that discovery found: its literal IP address, whether its admin page answers on HTTPS,
/// and the SHA-256 fingerprint of its certificate as 64 hex digits.
/// </summary>
public sealed record FoundPhone(string Ip, bool Https, string Fingerprint);
