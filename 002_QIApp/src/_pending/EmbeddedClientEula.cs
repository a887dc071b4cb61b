// PLACEHOLDER for issue 6's EmbeddedClientEula (the licence embedded in the client, with its
// revision). Only what issue 5 calls (Load().Revision); the lead deletes this file when issue 6's
// type is merged.
namespace QI.App.UI.Services;

internal static class EmbeddedClientEula
{
    public static (string Revision, string Text) Load() =>
        throw new NotImplementedException("Placeholder: the embedded EULA comes with issue 6.");
}
