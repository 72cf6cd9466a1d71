namespace Agenda;

/// <summary>
/// Dati del programma in esecuzione.
/// </summary>
public static class AppInfo
{
    /// <summary>Versione dell'assembly, come "1.2.3".</summary>
    public static string Versione => typeof(AppInfo).Assembly.GetName().Version.ToString(3);
}
