/*
 * Turns a maintenance request (uninstall, modify or repair) on an Uninstall registry entry into a
 * pinned process invocation or a rejection. Resolve pins the entry under the native and
 * WOW6432Node roots and requires exactly one protected match with the expected DisplayName. It
 * honours the NoRemove, NoModify and NoRepair flags, then tries each candidate command.
 * TryResolveCommand splits a command into possible executable paths, normalizes them, rewrites
 * msiexec product selectors, applies the uninstall argument policy and pins the one executable
 * that survives. The registry and executable pins end up in one authority pin for the caller, and
 * failure paths dispose whatever was pinned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;

namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>
/// Resolves a broker-pinned registered-maintenance identity to fully protected
/// Windows authority. The resolver is stateless: every request reacquires and
/// validates its own evidence, and the returned authority owns request-local pins.
/// </summary>
internal sealed class WindowsRegisteredMaintenanceAuthorityResolver : QI.PrivilegedOperations.IRegisteredMaintenanceAuthorityResolver
{
    /// <summary>
    /// Both roots use the full hive name. OpenRegistrationKey recognises only these two prefixes
    /// followed by a backslash, and returns null for anything else.
    /// </summary>
    internal const string NativeUninstallRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    internal const string Wow6432UninstallRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly IWindowsRegisteredMaintenanceAuthoritySource _source;

    public WindowsRegisteredMaintenanceAuthorityResolver(System.Diagnostics.Process caller)
        : this(new WindowsRegisteredMaintenanceAuthoritySource(caller)) { }

    /// <summary>
    /// A null source throws here instead of failing later, on the first pin.
    /// </summary>
    internal WindowsRegisteredMaintenanceAuthorityResolver(IWindowsRegisteredMaintenanceAuthoritySource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public QI.PrivilegedOperations.RegisteredMaintenanceAuthorityResolution Resolve(
        Guid packageUid,
        QI.PrivilegedOperations.PrivilegedOperationKind operationKind,
        QI.PrivilegedOperations.RegisteredMaintenanceTarget target)
    {
        try
        {
            // These shape checks run before any registry access. A quiet-uninstall preference only
            // applies to uninstall, so asking for it with modify or repair is rejected outright.
            if (packageUid == Guid.Empty
                || !QI.PrivilegedOperations.ResolvedRegisteredMaintenanceAuthority.IsRegisteredMaintenanceOperation(operationKind)
                || target is null
                || !target.HasValidShape()
                || target.PreferQuietUninstall
                    && operationKind != QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsUninstall)
            {
                return Rejected("The registered-maintenance identity is invalid.");
            }

            // Holds the pins taken so far. If pinning the second candidate throws, the catch below
            // releases the first, so no registry handle outlives the failed request.
            var protectedRegistrationSources = new List<(string Source, WindowsRegisteredMaintenanceRegistrationPin Pin)>();
            try
            {
                // The same RegistrationId is looked up under both views. An entry present in both
                // yields two pins and is rejected below as ambiguous.
                var candidates = new[]
                {
                    $@"{NativeUninstallRoot}\{target.RegistrationId}",
                    $@"{Wow6432UninstallRoot}\{target.RegistrationId}"
                };

                foreach (var candidate in candidates)
                {
                    var pin = _source.PinRegistration(candidate);
                    if (pin is not null)
                    {
                        protectedRegistrationSources.Add((candidate, pin));
                    }
                }
            }
            catch
            {
                foreach (var protectedRegistration in protectedRegistrationSources)
                {
                    protectedRegistration.Pin.Dispose();
                }

                throw;
            }

            // Zero hits means there is no registration, and two hits cannot be tied to a single
            // source. In both cases every pin is released before rejecting.
            if (protectedRegistrationSources.Count != 1)
            {
                foreach (var protectedRegistration in protectedRegistrationSources)
                {
                    protectedRegistration.Pin.Dispose();
                }

                return Rejected("The protected maintenance registration is missing or ambiguous.");
            }

            var (registrationSource, registration) = protectedRegistrationSources[0];
            // Stays false until ownership of the registration pin moves into the authority pin.
            // Until then the finally block disposes the pin on every return, rejections included.
            var registrationReleasedToCaller = false;
            try
            {
                // The pin's Source must equal the path it was requested for, ignoring case as
                // registry paths do. DisplayName must match the requested product name exactly,
                // including case.
                if (!registration.IsProtected
                    || !string.Equals(registration.Source, registrationSource, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(registration.Registration.ProductName, target.ProductName, StringComparison.Ordinal))
                {
                    return Rejected("The protected maintenance product identity does not match.");
                }

                var fields = registration.Registration;
                // Only a flag value of exactly 1 blocks an action, because ReadFlag folds every
                // other value, including a missing one, to 0.
                if (operationKind == QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsUninstall && fields.NoRemove == 1
                    || operationKind == QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsModify && fields.NoModify == 1
                    || operationKind == QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsRepair && fields.NoRepair == 1)
                {
                    return Rejected("The publisher has disabled this maintenance action.");
                }

                // Commands are tried in order and the first one that resolves wins. With
                // PreferQuietUninstall the quiet command comes first and the plain uninstall
                // command is the fallback.
                foreach (var (command, isRegisteredQuietCommand) in GetCommands(operationKind, target, registration.Registration))
                {
                    if (TryResolveCommand(
                            operationKind,
                            target,
                            command,
                            isRegisteredQuietCommand,
                            out var invocation,
                            out var executablePin))
                    {
                        // The flag is set before the result is built because the authority pin now
                        // holds the registration. If construction throws, the catch disposes the
                        // authority pin instead.
                        var authorityPin = new WindowsRegisteredMaintenanceAuthorityPin(registration, executablePin!);
                        registrationReleasedToCaller = true;
                        try
                        {
                            return QI.PrivilegedOperations.RegisteredMaintenanceAuthorityResolution.Resolved(
                                new QI.PrivilegedOperations.ResolvedRegisteredMaintenanceAuthority(
                                    packageUid,
                                    operationKind,
                                    target,
                                    registration.Source,
                                    invocation!,
                                    authorityPin));
                        }
                        catch
                        {
                            authorityPin.Dispose();
                            throw;
                        }
                    }
                }

                return Rejected("The protected maintenance command is missing or malformed.");
            }
            finally
            {
                if (!registrationReleasedToCaller)
                {
                    registration.Dispose();
                }
            }
        }
        catch (Exception ex) when (
            ex is ArgumentException or Win32Exception or IOException or NotSupportedException
            or UnauthorizedAccessException or SecurityException)
        {
            return Rejected("The protected maintenance authority could not be resolved.");
        }
    }

    /// <summary>
    /// Yields the registered command lines to try, each paired with whether it is the publisher's
    /// own quiet uninstall string. Null entries reach TryResolveCommand and fail its blank check.
    /// </summary>
    private static IEnumerable<(string Command, bool IsRegisteredQuietCommand)> GetCommands(
        QI.PrivilegedOperations.PrivilegedOperationKind operationKind,
        QI.PrivilegedOperations.RegisteredMaintenanceTarget target,
        WindowsRegisteredMaintenanceRegistration registration)
    {
        switch (operationKind)
        {
            case QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsUninstall:
                return target.PreferQuietUninstall
                    ? [(registration.QuietUninstallCommand!, true), (registration.UninstallCommand!, false)]
                    : [(registration.UninstallCommand!, false)];
            // Modify and repair take their command from the shared Windows Installer helper. It is
            // given the registered path, the WindowsInstaller flag and the registration id, and
            // the repair argument picks the variant.
            case QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsModify:
                return [(
                    ZalnoRia.Core.Common.InstallPackage.WindowsInstallerMaintenanceCommand.GetCommand(
                        registration.ModifyCommand,
                        registration.WindowsInstaller,
                        target.RegistrationId,
                        repair: false)!,
                    false)];
            case QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsRepair:
                return [(
                    ZalnoRia.Core.Common.InstallPackage.WindowsInstallerMaintenanceCommand.GetCommand(
                        registration.RepairCommand,
                        registration.WindowsInstaller,
                        target.RegistrationId,
                        repair: true)!,
                    false)];
            default:
                return Array.Empty<(string Command, bool IsRegisteredQuietCommand)>();
        }
    }

    /// <summary>
    /// Every parse of the command is evaluated. A result comes back only when exactly one
    /// interpretation names a normalizable, protected executable, and the executable pin leaves
    /// this method only on success.
    /// </summary>
    private bool TryResolveCommand(
        QI.PrivilegedOperations.PrivilegedOperationKind operationKind,
        QI.PrivilegedOperations.RegisteredMaintenanceTarget target,
        string command,
        bool isRegisteredQuietCommand,
        out QI.PrivilegedOperations.PrivilegedProcessInvocation? invocation,
        out WindowsRegisteredMaintenanceExecutablePin? executablePin)
    {
        invocation = null;
        executablePin = null;
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var trimmed = command.Trim();
        // Values are read without expanding environment names, so a command that still holds %
        // references is refused rather than run with the literal variable text.
        if (trimmed.Contains('%'))
        {
            return false;
        }

        WindowsRegisteredMaintenanceExecutablePin? resolvedPin = null;
        IReadOnlyList<string>? argumentsResult = null;

        try
        {
            foreach (var (candidate, trailingText) in ParseCommandCandidates(trimmed))
            {
                if (!TryNormalizeExecutable(candidate, out var normalized))
                {
                    continue;
                }

                IReadOnlyList<string> arguments = trailingText;
                var isSystemWindowsInstaller = IsSystemWindowsInstaller(normalized);
                // An msiexec command must carry a selector naming the registered product code. A
                // candidate without one is skipped rather than rejecting the whole command.
                if (isSystemWindowsInstaller
                    && !TryResolveWindowsInstallerArguments(operationKind, target, trailingText, out arguments))
                {
                    continue;
                }

                // For modify and repair, a program other than msiexec may only run with no
                // arguments. For example, "C:\App\setup.exe /modify" is skipped for modify.
                if (!isSystemWindowsInstaller
                    && operationKind != QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsUninstall
                    && trailingText.Count > 0)
                {
                    continue;
                }

                if (operationKind == QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsUninstall)
                {
                    arguments = ApplyUninstallArgumentPolicy(target, arguments, isSystemWindowsInstaller);
                    // The Windows Installer quiet policy applies only to msiexec, only when the
                    // publisher's own quiet command is not the one in use, and only when the
                    // request adds no arguments of its own.
                    if (target.PreferQuietUninstall
                        && !isRegisteredQuietCommand
                        && isSystemWindowsInstaller
                        && string.IsNullOrWhiteSpace(target.AdditionalUninstallArguments)
                        && ZalnoRia.Core.Common.InstallPackage.WindowsInstallerQuietUninstall.TryApply(
                            normalized,
                            arguments,
                            out var policyApplied))
                    {
                        arguments = policyApplied;
                    }
                }

                var pin = _source.PinExecutable(normalized);
                // The pin must resolve to the same full path that was normalized. A missing or
                // unprotected file gives null, and that candidate is dropped.
                if (pin is null || !PathsEqual(pin.Path, normalized))
                {
                    pin?.Dispose();
                    continue;
                }

                if (resolvedPin is not null)
                {
                    // More than one executable interpretation of the command
                    // is ambiguous and is rejected.
                    resolvedPin.Dispose();
                    pin.Dispose();
                    return false;
                }

                resolvedPin = pin;
                argumentsResult = arguments;
            }
        }
        catch
        {
            resolvedPin?.Dispose();
            throw;
        }

        if (resolvedPin is null || argumentsResult is null)
        {
            return false;
        }

        // Limits are checked after the uninstall policy has merged in the requested arguments, so
        // those additions count too. The pin is released on failure.
        if (!AreArgumentsBounded(argumentsResult))
        {
            resolvedPin.Dispose();
            return false;
        }

        invocation = new QI.PrivilegedOperations.PrivilegedProcessInvocation(
            resolvedPin.Path,
            argumentsResult,
            Path.GetDirectoryName(resolvedPin.Path));
        executablePin = resolvedPin;
        return true;
    }

    private static bool IsSystemWindowsInstaller(string executablePath)
    {
        // Only msiexec.exe in the system directory counts. PathsEqual ignores case, so
        // C:\WINDOWS\SYSTEM32\MSIEXEC.EXE still matches.
        return PathsEqual(executablePath, Path.Combine(Environment.SystemDirectory, "msiexec.exe"));
    }

    /// <summary>
    /// The first argument must be a slash, an operation letter and a braced product code equal to
    /// RegistrationId. The letter is then replaced by the one the operation needs.
    /// </summary>
    private static bool TryResolveWindowsInstallerArguments(
        QI.PrivilegedOperations.PrivilegedOperationKind operationKind,
        QI.PrivilegedOperations.RegisteredMaintenanceTarget target,
        IReadOnlyList<string> registeredArguments,
        out IReadOnlyList<string> arguments)
    {
        arguments = Array.Empty<string>();
        if (registeredArguments.Count < 1
            || registeredArguments[0].Length < 3
            || registeredArguments[0][0] != '/'
            || !Guid.TryParseExact(target.RegistrationId, "B", out var expectedProductCode)
            || !Guid.TryParseExact(registeredArguments[0][2..], "B", out var actualProductCode)
            || expectedProductCode != actualProductCode)
        {
            return false;
        }

        // For example, /I{...} or /X{...} becomes /X for uninstall, /I stays /I for modify and /F
        // stays /F for repair. Any other pairing, such as /X for modify, fails.
        var registeredOperation = char.ToUpperInvariant(registeredArguments[0][1]);
        var expectedOperation = operationKind switch
        {
            QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsUninstall when registeredOperation is 'I' or 'X' => 'X',
            QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsModify when registeredOperation == 'I' => 'I',
            QI.PrivilegedOperations.PrivilegedOperationKind.RifsapsRepair when registeredOperation == 'F' => 'F',
            _ => '\0',
        };
        if (expectedOperation == '\0')
        {
            return false;
        }

        // The selector is re-emitted as an uppercase braced GUID and the remaining registered
        // arguments follow unchanged. For example, "/i{ab...}", "/qn" becomes "/X{AB...}", "/qn"
        // for uninstall.
        var generated = new List<string> { $"/{expectedOperation}{expectedProductCode.ToString("B").ToUpperInvariant()}" };
        generated.AddRange(registeredArguments.Skip(1));
        arguments = generated;
        return true;
    }

    /// <summary>
    /// Blank additions leave the registered vector untouched. Append mode composes both vectors,
    /// and any other mode keeps only the additions, except that msiexec keeps its registered
    /// selector in front.
    /// </summary>
    private static IReadOnlyList<string> ApplyUninstallArgumentPolicy(
        QI.PrivilegedOperations.RegisteredMaintenanceTarget target,
        IReadOnlyList<string> registeredArguments,
        bool isSystemWindowsInstaller)
    {
        if (string.IsNullOrWhiteSpace(target.AdditionalUninstallArguments))
        {
            return registeredArguments;
        }

        // A throwaway program name is prefixed and then skipped, because CommandLineToArgvW parses
        // its first token by different rules from the rest.
        var additional = WindowsCommandLineParser.Parse("placeholder.exe " + target.AdditionalUninstallArguments)
            .Skip(1)
            .ToArray();
        if (target.UninstallArgumentMode == QI.Models.Shared.V1.UninstallArgumentMode.Append)
        {
            return ZalnoRia.Core.WindowsCommandLineArguments.Compose(registeredArguments, additional);
        }
        if (!isSystemWindowsInstaller)
        {
            // Replacement makes the provisioning request the complete argument
            // vector for a non-MSI program.
            return additional;
        }

        // Preserve the immutable registration's MSI product/session selector.
        var replaced = new string[1 + additional.Length];
        // A first element always exists here, since an msiexec candidate only arrives after its
        // selector was rebuilt. For example, replace mode with "/qn" gives "/X{...}", "/qn".
        replaced[0] = registeredArguments[0];
        Span<string> trailingArguments = replaced;
        additional.CopyTo(trailingArguments[1..]);
        return replaced;
    }

    /// <summary>
    /// Caps the vector at 32 arguments, 1024 characters each and 8192 characters in total. It
    /// refuses null entries and any control character, such as a newline or tab.
    /// </summary>
    private static bool AreArgumentsBounded(IReadOnlyList<string> arguments)
    {
        const int maximumArguments = 32;
        const int maximumArgumentLength = 1024;
        const int maximumAggregateLength = 8 * 1024;
        if (arguments.Count > maximumArguments)
        {
            return false;
        }

        var aggregateLength = 0;
        foreach (var argument in arguments)
        {
            if (argument is null || argument.Length > maximumArgumentLength || argument.Any(char.IsControl))
            {
                return false;
            }

            aggregateLength += argument.Length;
            if (aggregateLength > maximumAggregateLength)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A quoted command has exactly one parse. Otherwise each ".exe" followed by whitespace or the
    /// end of the string closes one candidate executable path.
    /// </summary>
    private static IEnumerable<(string ExecutablePath, IReadOnlyList<string> Arguments)> ParseCommandCandidates(string command)
    {
        if (command.StartsWith('"'))
        {
            var arguments = WindowsCommandLineParser.Parse(command);
            if (arguments.Count > 0)
            {
                yield return (arguments[0], arguments.Skip(1).ToArray());
            }

            yield break;
        }

        var searchIndex = 0;
        while (searchIndex < command.Length)
        {
            var index = command.IndexOf(".exe", searchIndex, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                yield break;
            }

            var end = index + ".exe".Length;
            searchIndex = end;
            // For example, C:\My.exe Tools\run.exe /x yields C:\My.exe with arguments
            // Tools\run.exe and /x, then C:\My.exe Tools\run.exe with /x. A match inside
            // "app.exec" is skipped because no whitespace follows it.
            if (end >= command.Length || char.IsWhiteSpace(command[end]))
            {
                var executable = command[..end].Trim();
                var trailing = command[end..].TrimStart();
                var arguments = trailing.Length == 0
                    ? Array.Empty<string>()
                    : WindowsCommandLineParser.Parse("placeholder.exe " + trailing).Skip(1).ToArray();
                yield return (executable, arguments);
            }
        }
    }

    /// <summary>
    /// Accepts only a fully qualified .exe path and refuses dot segments, UNC and device prefixes,
    /// and non-file URIs. A relative name ending in msiexec.exe, such as bin\msiexec.exe, is first
    /// mapped to the system directory copy.
    /// </summary>
    private static bool TryNormalizeExecutable(string path, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path)
            || path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Any(component => component is "." or "..")
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith(@"\\?\", StringComparison.Ordinal)
            || path.StartsWith(@"\\.\", StringComparison.Ordinal)
            || Uri.TryCreate(path, UriKind.Absolute, out var uri) && !uri.IsFile)
        {
            return false;
        }

        if (!Path.IsPathFullyQualified(path) && Path.GetFileName(path).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            path = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        }

        if (!Path.IsPathFullyQualified(path) || !Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A colon beyond the drive prefix rejects this candidate; the caller
        // goes on to evaluate later candidates.
        var rootLength = Path.GetPathRoot(path)?.Length ?? 0;
        // For example, C:\Tools\app:s.exe has an .exe extension, but a colon follows the C:\ root,
        // so it is refused.
        if (path.IndexOf(':', rootLength) >= 0)
        {
            return false;
        }

        normalized = Path.GetFullPath(path);
        return true;
    }

    /// <summary>
    /// Paths are compared after full-path normalization, ignoring case. A path GetFullPath cannot
    /// handle makes the pair unequal instead of throwing.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static QI.PrivilegedOperations.RegisteredMaintenanceAuthorityResolution Rejected(string error)
        => QI.PrivilegedOperations.RegisteredMaintenanceAuthorityResolution.Rejected(error);
}

internal sealed class WindowsRegisteredMaintenanceAuthoritySource : IWindowsRegisteredMaintenanceAuthoritySource
{
    private readonly System.Diagnostics.Process _caller;

    public WindowsRegisteredMaintenanceAuthoritySource(System.Diagnostics.Process caller)
    {
        _caller = caller ?? throw new ArgumentNullException(nameof(caller));
    }

    /// <summary>
    /// Protection is checked before and after the values are read, and the pin reports protected
    /// only if both checks pass. The open key travels with the pin.
    /// </summary>
    public WindowsRegisteredMaintenanceRegistrationPin? PinRegistration(string source)
    {
        var key = OpenRegistrationKey(source);
        if (key is null)
        {
            return null;
        }

        try
        {
            var before = QI.PrivilegedOperations.PrivilegedAuthorityAccess.IsRegistryAuthorityProtected(_caller, source);
            var productName = ReadString(key, "DisplayName");
            var quietUninstall = ReadString(key, "QuietUninstallString");
            var uninstall = ReadString(key, "UninstallString");
            var modifyPath = ReadString(key, "ModifyPath");
            var repairPath = ReadString(key, "RepairPath");
            using var native64 = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem
                    ? Microsoft.Win32.RegistryView.Registry64
                    : Microsoft.Win32.RegistryView.Registry32);
            // Windows Installer entries whose last path segment parses as a GUID get fallback
            // NoRemove, NoModify and NoRepair flags from the Installer InstallProperties key. That
            // key is opened in the 64-bit view on a 64-bit OS, whichever view the entry came from.
            using var installProperties = ReadFlag(key, "WindowsInstaller") == 1
                && Guid.TryParse(source.Split('\\').Last(), out var productCode)
                ? native64.OpenSubKey(
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{ZalnoRia.Core.GuidExtensions.GetGuidKeyName(productCode.ToString("B"))}\InstallProperties")
                : null;
            // A key with none of the five values counts as absent. The key is disposed here
            // because no pin will own it.
            if (productName is null && quietUninstall is null && uninstall is null && modifyPath is null && repairPath is null)
            {
                key.Dispose();
                return null;
            }

            var registration = new WindowsRegisteredMaintenanceRegistration(
                productName,
                quietUninstall,
                uninstall,
                modifyPath,
                repairPath,
                ReadFlag(key, "WindowsInstaller"),
                ReadFlag(key, "NoRemove", installProperties),
                ReadFlag(key, "NoModify", installProperties),
                ReadFlag(key, "NoRepair", installProperties));
            var after = before && QI.PrivilegedOperations.PrivilegedAuthorityAccess.IsRegistryAuthorityProtected(_caller, source);
            return new WindowsRegisteredMaintenanceRegistrationPin(source, registration, after, key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Protection is checked once before the file is opened and again while it is held open, so a
    /// file that changes in between is not pinned.
    /// </summary>
    public WindowsRegisteredMaintenanceExecutablePin? PinExecutable(string path)
    {
        if (!File.Exists(path) || !QI.PrivilegedOperations.PrivilegedAuthorityAccess.IsFileSystemAuthorityProtected(_caller, path))
        {
            return null;
        }

        FileStream? stream = null;
        try
        {
            // Holding the file open with read-only sharing blocks writes,
            // renames and deletion while the pin is alive.
            stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!QI.PrivilegedOperations.PrivilegedAuthorityAccess.IsFileSystemAuthorityProtected(_caller, path))
            {
                stream.Dispose();
                return null;
            }

            return new WindowsRegisteredMaintenanceExecutablePin(Path.GetFullPath(path), stream);
        }
        catch
        {
            stream?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The 32-bit form opens the native relative path in the 32-bit view, which Windows redirects
    /// to WOW6432Node. On a 32-bit OS that form is not recognised, and the method returns null.
    /// </summary>
    private static Microsoft.Win32.RegistryKey? OpenRegistrationKey(string source)
    {
        const string native = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string explicit32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        Microsoft.Win32.RegistryView view;
        string productKey;
        if (source.StartsWith(native, StringComparison.OrdinalIgnoreCase))
        {
            view = Environment.Is64BitOperatingSystem
                ? Microsoft.Win32.RegistryView.Registry64
                : Microsoft.Win32.RegistryView.Registry32;
            productKey = source[native.Length..];
        }
        else if (Environment.Is64BitOperatingSystem && source.StartsWith(explicit32, StringComparison.OrdinalIgnoreCase))
        {
            view = Microsoft.Win32.RegistryView.Registry32;
            productKey = source[explicit32.Length..];
        }
        else
        {
            return null;
        }

        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
        // Splitting off the hive name leaves SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\
        // followed by the product key.
        return hklm.OpenSubKey(native.Split('\\', 2)[1] + productKey, writable: false);
    }

    private static string? ReadString(Microsoft.Win32.RegistryKey key, string name)
        => key.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

    /// <summary>
    /// Returns 1 only for a DWORD equal to 1, checked in the key and then in installProperties. A
    /// string "1" or a value of 2 reads as 0.
    /// </summary>
    private static int ReadFlag(
        Microsoft.Win32.RegistryKey key,
        string name,
        Microsoft.Win32.RegistryKey? installProperties = null)
    {
        if (key.GetValue(name) is int value && value == 1)
            return 1;

        return installProperties?.GetValue(name) is int fallback && fallback == 1
            ? 1
            : 0;
    }
}

internal static class WindowsCommandLineParser
{
    [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr CommandLineToArgvW(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string commandLine,
        out int argumentCount);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// A null result throws Win32Exception with the last error, which Resolve turns into a
    /// rejection. The native array is freed with LocalFree even if copying the strings fails.
    /// </summary>
    public static IReadOnlyList<string> Parse(string commandLine)
    {
        var argv = CommandLineToArgvW(commandLine, out var argc);
        if (argv == IntPtr.Zero)
        {
            throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }

        try
        {
            var values = new string[argc];
            for (var i = 0; i < argc; i++)
            {
                values[i] = System.Runtime.InteropServices.Marshal.PtrToStringUni(
                        System.Runtime.InteropServices.Marshal.ReadIntPtr(argv, i * IntPtr.Size))
                    ?? string.Empty;
            }

            return values;
        }
        finally
        {
            LocalFree(argv);
        }
    }
}
