using Zalnovel.Meta;

namespace Zalnovel.Diagnostics
{
    /// <summary>
    /// Протоколирует состояние системы
    /// </summary>
    public interface ILoggingStream
    {
        /// <summary>
        /// Plain-text counterpart of IMetaTextLoggingStream, with no position or quick fixes.
        /// </summary>
        void RegisterMessage(Severity s, string message);
    }
}
