using System.Reflection;

namespace CalvaVan;

public static class UpdateService
{
    public static string CurrentVersion { get; } =
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
