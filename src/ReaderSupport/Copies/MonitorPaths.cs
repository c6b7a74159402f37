/// <summary>
/// Holds one static, process-wide string field and has no logic of its own.
/// </summary>
internal static class MonitorPaths
{
    internal static string DataRoot;
}
