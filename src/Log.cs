/*
 * Forwards messages to one BepInEx log source set by Init. Calls made before Init are dropped.
 * Debug writes as prefixed info only while DebugEnabled returns true, and it starts as false.
 */
using BepInEx.Logging;

namespace TraderContracts;

internal static class Log
{
    private static ManualLogSource _source;

    public static void Init(ManualLogSource source)
    {
        _source = source;
    }

    public static void Info(string message) => _source?.LogInfo(message);
    public static void Warning(string message) => _source?.LogWarning(message);
    public static void Error(string message) => _source?.LogError(message);

    public static void Debug(string message)
    {
        if (DebugEnabled != null && DebugEnabled())
        {
            _source?.LogInfo("[debug] " + message);
        }
    }

    public static System.Func<bool> DebugEnabled { get; set; } = () => false;
}
