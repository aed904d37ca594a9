using EldaRen.TestSupport;

namespace EldaRen.GarsonApi.Tests;

/// <summary>Garson API, README'deki komutla ayrı süreçte.</summary>
public sealed class GarsonApiProcess() : ChildProgram("EldaRen.GarsonApi", "/health");
