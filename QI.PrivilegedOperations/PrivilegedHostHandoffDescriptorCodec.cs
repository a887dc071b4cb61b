using System.Buffers.Text;
using System.Text.Json;

namespace QI.PrivilegedOperations;

/// <summary>
/// The descriptor as one command-line token (the value of <c>--adopt-privileged-host=</c>):
/// its JSON in base64url, so it needs no quoting.
/// </summary>
public static class PrivilegedHostHandoffDescriptorCodec
{
    public static string Serialize(PrivilegedHostHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(descriptor));
    }

    /// <summary>
    /// False for anything but a complete descriptor: a host process id, a pipe name of letters,
    /// digits, '.', '-' or '_', a secret and a known purpose. An expired descriptor still parses.
    /// </summary>
    public static bool TryDeserialize(string? value, out PrivilegedHostHandoffDescriptor? descriptor)
    {
        descriptor = null;
        if (string.IsNullOrEmpty(value) || !Base64Url.IsValid(value))
            return false;
        try
        {
            descriptor = JsonSerializer.Deserialize<PrivilegedHostHandoffDescriptor>(Base64Url.DecodeFromChars(value));
        }
        catch (JsonException)
        {
            return false;
        }
        if (descriptor is not { HostProcessId: > 0, PipeName.Length: > 0, Secret.Length: > 0 }
            || !descriptor.PipeName.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_')
            || !Enum.IsDefined(descriptor.Purpose))
        {
            descriptor = null;
            return false;
        }
        return true;
    }
}
