using System.Data;

namespace EldaRen.Application;

/// <summary>Rapor sonucu: tablo + özet satırları.</summary>
public sealed record ReportResult(string Title, DataTable Table, IReadOnlyList<(string Label, string Value)> Summary);
