using System.Collections.Generic;

/// <summary>The shared state that UpdateWorker fills and the game reads.</summary>
class Global
{
    /// <summary>
    /// Static, so its entries last for the whole process unless removed.
    /// </summary>
    public static Dictionary<string, object> Dic = new Dictionary<string, object>();
    public static string appVersion;
    public static string currentVersion;
    public static string gameDefineServerlistUrl;
    public static bool useDebugServerlistUrl;
}
