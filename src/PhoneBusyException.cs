namespace BriviNor;

/// <summary>The phone is in use, so nothing was changed.</summary>
public sealed class PhoneBusyException() : InvalidOperationException("Telefone em uso. A ação pode ser repetida quando estiver livre.");
