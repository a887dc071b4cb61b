namespace QI.App.UI.Diagnostics;

/// <summary>A failure as QuickInstaller words it for the user, with the failure behind it.</summary>
public sealed class QIAppException(string message, Exception? innerException) : Exception(message, innerException);
