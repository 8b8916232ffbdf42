/*
 * Logs through a log4net ILog on behalf of one command, so each entry carries the command's Id,
 * DeviceId, DeviceName and InputData along with a device-type label. Each level method builds a
 * LogItem holding the current UTC time, the message prefixed with the device type in brackets, and
 * a structured detail object that groups the command fields, any exception's type, message, data
 * and stack trace, and the caller's own detail. PluginBase.GetLogger creates one for each command
 * it processes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using log4net;
using Calmezo.Connector.Constants;
using Calmezo.Connector.Logs;
using Calmezo.Connector.Modularity.Commands;

namespace Calmezo.Connector.Modularity
{
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = Constant.CatchAllSuppressionJustification)]
    public sealed class PluginLogger
    {
        /// <summary>
        /// command must be non-null, because every log call reads its properties when the entry is
        /// built.
        /// </summary>
        public PluginLogger(ILog log, PluginCommand command, string deviceType)
        {
            Log = log;
            Command = command;
            DeviceType = deviceType;
        }

        private ILog Log { get; }
        private PluginCommand Command { get; }
        private string DeviceType { get; }

        public void LogDebug(string message, object detail = null) =>
            Log.Debug(GetLogItem(message, null, detail));

        public void LogInfo(string message, object detail = null) =>
            Log.Info(GetLogItem(message, null, detail));

        public void LogWarning(string message, object detail = null) =>
            Log.Warn(GetLogItem(message, null, detail));

        /// <summary>
        /// The exception comes first so that LogError(exc) works alone; its message then serves as
        /// the text.
        /// </summary>
        public void LogError(Exception exception = null, string message = null, object detail = null) =>
            Log.Error(GetLogItem(message, exception, detail));

        /// <summary>
        /// With no message, the exception's message is used: a null message, an exception saying
        /// Timeout and DeviceType X give "[X] Timeout".
        /// </summary>
        private LogItem GetLogItem(string message, Exception exception = null, object detail = null) =>
            new LogItem(
                DateTime.UtcNow,
                $"[{DeviceType}] {message ?? exception.IfDefined(e => e.Message)}",
                new
                {
                    Command = new
                    {
                        Command.Id,
                        Command.DeviceId,
                        Command.DeviceName,
                        Command.InputData
                    },
                    Exception = exception.IfDefined(e =>
                            new
                            {
                                Type = e.GetType().FullName,
                                exception.Message,
                                exception.Data,
                                StackTrace = exception.StackTrace
                            }),
                    Detail = detail
                });
    }
}
