/*
 * Sends each log4net event through RestRollbarClient with the rendered message, the level name and
 * a fingerprint.
 */
using log4net.Appender;
using log4net.Core;
using Calmezo.Connector.RestRollbar;

namespace Calmezo.Connector.log4net.RestRollbar
{
	public class RestRollbarAppender : AppenderSkeleton
	{
		public string AccessToken { get; set; }
		protected override void Append(LoggingEvent loggingEvent)
		{
			// Each event gets a new client that carries the configured AccessToken.
			var client = new RestRollbarClient()
			{
				AccessToken = this.AccessToken
			};
			var level = loggingEvent.Level.IfDefined(l => l.Name);
			var exceptionFingerprint = loggingEvent.ExceptionObject.IfDefined(e => e.GetFingerprint()?.ToString());
			var logFingerPrint = (loggingEvent.MessageObject as LogMessage).IfDefined(m => m.FingerPrint);
			// The LogMessage fingerprint is preferred, and the exception fingerprint is used when
			// that one is empty.
			var fingerprint = logFingerPrint.OrIfEmpty(() => exceptionFingerprint);
			var message = base.RenderLoggingEvent(loggingEvent);
			client.SendMessage(message, level, fingerprint);
		}
	}
}
