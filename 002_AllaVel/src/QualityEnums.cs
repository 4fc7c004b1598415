namespace AllaVel
{
    /// <summary>
    /// Implicit values follow declaration order (Ask = 0, Exit = 2); reordering changes them.
    /// </summary>
    public enum CloseAction { Ask, MinimizeToTray, Exit }
    public enum AppTheme { System, Light, Dark }

    internal interface IStoredCleanupHost
    {
        AllaVel.Core.Api.IPanProvider ResolveProvider(AllaVel.Core.Api.PanKind kind);
        bool IsLoggedInAny { get; }
        bool AutoClean { get; }
        void LogDetail(string msg);
    }
}
