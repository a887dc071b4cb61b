using QI.Models.Shared.V1.ClientUpdates;

namespace QI.App.UI.Services;

/// <summary>
/// The licence agreement embedded in the client (resource <see cref="ResourceName"/>, from
/// Resources/Eula.txt). Its first line is "Revision: ..."; the rest is the text.
/// </summary>
public static class EmbeddedClientEula
{
    public const string ResourceName = "QuickInstaller.Eula.txt";
    private const string RevisionPrefix = "Revision:";

    public static ClientEulaDisclosure Load()
    {
        using var stream = typeof(EmbeddedClientEula).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The client holds no licence agreement ({ResourceName}).");
        using var reader = new StreamReader(stream);
        var header = reader.ReadLine();
        if (header is null || !header.StartsWith(RevisionPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("The licence agreement does not start with its revision.");
        return new ClientEulaDisclosure(header[RevisionPrefix.Length..].Trim(), reader.ReadToEnd().Trim());
    }
}
