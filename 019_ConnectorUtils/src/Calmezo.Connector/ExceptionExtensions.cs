/*
 * Tags an exception with a fingerprint and a severity by storing them in its Data dictionary under
 * the two fixed keys, and reads them back later; the setters return the same exception, so calls
 * can be chained before throwing.
 */
using Calmezo.Connector.Collections;

namespace Calmezo.Connector
{
    public static class ExceptionExtensions
    {
        public const string FingerPrintKey = "FingerPrint";
        public const string SeverityKey = "Severity";

        public static System.Exception Fingerprint(this System.Exception self, string fingerprint)
        {
            // Indexer assignment replaces any earlier fingerprint, so the last call wins.
            self.Data[FingerPrintKey] = fingerprint;
            return self;
        }

        public static object GetFingerprint(this System.Exception self)
        {
            return self.Data.Find(FingerPrintKey);
        }

        public static System.Exception Warning(this System.Exception self)
        {
            return self.SetSeverity(ExceptionSeverity.Warning);
        }

        public static System.Exception SetSeverity(this System.Exception self, ExceptionSeverity value)
        {
            self.Data[SeverityKey] = value;
            return self;
        }

        public static ExceptionSeverity? GetSeverity(this System.Exception self)
        {
            // The as-cast yields null whenever the found value is not an ExceptionSeverity, for
            // example a string stored under the same key.
            return self.Data.Find(SeverityKey) as ExceptionSeverity?;
        }
    }
}
