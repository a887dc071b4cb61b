/*
 * Groups six product, path, user, signer and version values into one immutable, value-compared
 * positional record.
 */
using System;

namespace QuickInstaller.PrivilegedOperationHost.Services;
internal sealed record PrivilegedRetiredHostPruningContext(
    string ProductName,
    string ProductRoot,
    string CurrentHostPath,
    string ShellUserSid,
    string RequiredSigner,
    Version CurrentHostVersion);
