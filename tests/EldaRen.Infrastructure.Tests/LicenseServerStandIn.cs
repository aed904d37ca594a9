using EldaRen.TestSupport;

namespace EldaRen.Infrastructure.Tests;

/// <summary>stubs/LicenseServer, README'deki komutla ayrı süreçte; --root klasörü <see cref="Root"/>.</summary>
public sealed class LicenseServerStandIn() : ChildProgram("stubs/LicenseServer", "/license-payment.html", "--root", RootFolder)
{
    private static readonly string RootFolder = Directory.CreateTempSubdirectory("eldaren-standin-").FullName;

    public string Root => RootFolder;
}
