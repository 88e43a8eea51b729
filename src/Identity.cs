namespace BriviNor;

/// <summary>The phone's WAN MAC, as <see cref="Network.Mac"/> writes it, and its model.</summary>
public sealed record Identity(string Mac, string Model);
