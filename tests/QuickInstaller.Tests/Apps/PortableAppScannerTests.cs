/*
 * Builds a temporary folder tree of fake programs and checks that the portable scanner finds each
 * real program once, names it after its file, reports its platform and skips the rest.
 */
using QI.App.Logic.AppCataloguing;
using Xunit;

namespace QuickInstaller.Tests.Apps;

public sealed class PortableAppScannerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "qi-portable-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Writes a file with a Windows executable header for <paramref name="machine"/>.</summary>
    private string Program(string relativePath, ushort machine)
    {
        // This is the smallest header the scan needs: MZ, then the offset 0x40 of the PE signature
        // stored at 0x3C, then the machine field right after the signature.
        var bytes = new byte[0x80];
        bytes[0] = (byte)'M';
        bytes[1] = (byte)'Z';
        BitConverter.GetBytes(0x40).CopyTo(bytes, 0x3C);
        "PE\0\0"u8.ToArray().CopyTo(bytes, 0x40);
        BitConverter.GetBytes(machine).CopyTo(bytes, 0x44);
        return Write(relativePath, bytes);
    }

    private string Write(string relativePath, byte[] bytes)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void The_scan_lists_each_program_once_with_its_platform_and_skips_uninstallers_and_non_programs()
    {
        var app = Program("Apps/Editor/Editor.exe", 0x8664);
        var tool = Program("Apps/Tools/bin/Tool.exe", 0x014C);
        // This file has the same header but an uninstaller name, and beside it is a file with the
        // .exe suffix but no header; neither may be listed.
        Program("Apps/Editor/unins000.exe", 0x8664);
        Write("Apps/Editor/readme.exe", "not a program"u8.ToArray());

        // The roots overlap and one does not exist; the scan must neither list Editor twice nor
        // throw.
        var found = PortableAppScanner.Scan([Path.Combine(_root, "Apps"), Path.Combine(_root, "Apps", "Editor"), Path.Combine(_root, "Missing")]);

        Assert.Equal(
            [(app, "Editor", "x64"), (tool, "Tool", "x86")],
            found.OrderBy(a => a.Name).Select(a => (a.Executable, a.Name, a.Platform)));
        Assert.All(found, a => Assert.Equal(Path.GetDirectoryName(a.Executable), a.InstallLocation));
    }
}
