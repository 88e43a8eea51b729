namespace BriviNor;

/// <summary>The form could not be filled before saving, so the phone kept its former settings.</summary>
public sealed class TipFormException(string message) : InvalidOperationException(message);
