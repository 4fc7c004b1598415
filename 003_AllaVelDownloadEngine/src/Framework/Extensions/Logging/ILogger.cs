using System;
using System.Threading.Tasks;

namespace AllaVel.DownloadEngine.Framework.Extensions.Logging
{
    /// <summary>
    /// The engine's log sink. FlushAsync lets the service drain buffered lines before it reports
    /// the terminal state.
    /// </summary>
    public interface ILogger
    {
        void LogDebug(string message);
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogError(Exception exception, string message);
        Task FlushAsync();
    }
}
