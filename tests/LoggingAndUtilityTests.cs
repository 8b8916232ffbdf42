/*
 * Tests for the connector's log4net appenders and its utility helpers. PostListener records every
 * HTTP body posted to it, so appender and client tests can check the exact request that was sent.
 * Configure builds a fresh log4net repository for each test from an XML snippet, and that snippet
 * must name its appender "Under test". The utility tests cover encryption, notifying and
 * thread-safe lists, the async queue processor, the command-line and registry helpers, expression
 * member paths, date, string and collection extensions, the lock helper, directory emptying and
 * the REST client's handling of an empty answer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Calmezo.Connector.Collections;
using Calmezo.Connector.Lambdas;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity.Reporters.LogEntries;
using Calmezo.Connector.RestRollbar;
using Calmezo.Connector.Security;
using Calmezo.Connector.Threading;
using Calmezo.Standins;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calmezo.Connector.Tests
{
    /// <summary>An HTTP listener on 127.0.0.1 keeping the bodies posted to it.</summary>
    sealed class PostListener : HttpStandin
    {
        /// <summary>
        /// Ports.Free supplies the port, and listening starts in the constructor, so Port is usable
        /// as soon as construction returns.
        /// </summary>
        public PostListener() : base(Ports.Free())
        {
            Start();
        }

        /// <summary>
        /// Requests arrive on the listener's threads while the test reads, so every access locks
        /// the list itself.
        /// </summary>
        public List<Tuple<string, string>> Posts { get; } = new List<Tuple<string, string>>();

        /// <summary>
        /// Polls every 20 ms for up to 10 seconds until at least count posts have arrived, then
        /// returns a copy. The result of the wait is not checked, so on timeout the caller gets
        /// fewer posts and its own Single or count assertion fails.
        /// </summary>
        public Tuple<string, string>[] WaitFor(int count)
        {
            Helpers.BusyWait(TimeSpan.FromSeconds(10), () => { lock (Posts) return Posts.Count >= count; }, 20);
            lock (Posts) return Posts.ToArray();
        }

        /// <summary>
        /// Records only the URL path and the body, and answers 200 with an empty text/plain body,
        /// whatever was posted.
        /// </summary>
        protected override Tuple<int, string, byte[]> Answer(HttpListenerRequest request, string body)
        {
            lock (Posts) Posts.Add(Tuple.Create(request.Url.AbsolutePath, body));
            return Tuple.Create(200, "text/plain", new byte[0]);
        }
    }

    public class LoggingTests
    {
        /// <summary>
        /// Each call uses a repository named by a new GUID, so appenders configured by one test
        /// never receive events from another. The root level ALL lets Warn and Error events reach
        /// the appender.
        /// </summary>
        static ILog Configure(string appenderXml)
        {
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            var document = new XmlDocument();
            document.LoadXml($"<log4net>{appenderXml}<root><level value=\"ALL\" /><appender-ref ref=\"Under test\" /></root></log4net>");
            XmlConfigurator.Configure(repository, document.DocumentElement);
            return LogManager.GetLogger(repository.Name, "test");
        }

        [Fact]
        public void SentryAppenderPostsTheEventToTheDsnAddress()
        {
            using (var listener = new PostListener())
            {
                // The URL is in DSN form, user@host:port/project. The test expects project 5 to
                // turn into a POST to /api/5/store/, and Warn to be sent as the level "warning".
                var log = Configure($"<appender name=\"Under test\" type=\"Calmezo.Connector.log4net.Sentry.SentryAppender, Calmezo.Connector.log4net.Sentry\"><url value=\"http://public@127.0.0.1:{listener.Port}/5\" /></appender>");
                log.Warn("Encoder offline");

                var post = listener.WaitFor(1).Single();
                Assert.Equal("/api/5/store/", post.Item1);
                var body = JObject.Parse(post.Item2);
                Assert.Equal("Encoder offline", (string)body["message"]);
                Assert.Equal("warning", (string)body["level"]);
            }
        }

        [Fact]
        public void RestRollbarAppenderTakesTheLogMessageFingerprintBeforeTheExceptions()
        {
            using (var listener = new PostListener())
            {
                // DefaultUrl is static, so it must be set before the appender is configured, and
                // it remains changed for the rest of the process.
                RestRollbarClient.DefaultUrl = $"http://127.0.0.1:{listener.Port}/api/1/item/";
                var log = Configure("<appender name=\"Under test\" type=\"Calmezo.Connector.log4net.RestRollbar.RestRollbarAppender, Calmezo.Connector.log4net.RestRollbar\"><accessToken value=\"rollbar-token\" /><layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%message\" /></layout></appender>");

                // The three events cover the fingerprint rules: with a fingerprint on both the
                // LogMessage and the exception, the message's wins; with a fingerprinted exception
                // only, the exception's is used; with neither, no fingerprint is sent.
                log.Error(new LogMessage("message-print", "Key failed"), new Exception("x").Fingerprint("exception-print"));
                log.Error("Payment failed", new Exception("y").Fingerprint("exception-print"));
                log.Error("Printer failed", new Exception("z"));

                var items = listener.WaitFor(3).Select(p => JObject.Parse(p.Item2)).ToArray();
                // Either snake_case or PascalCase property names are accepted, so the test does
                // not depend on how the item is serialized.
                Assert.All(items, i => Assert.Equal("rollbar-token", (string)i["access_token"] ?? (string)i["AccessToken"]));
                var prints = items.Select(i => (string)(i.SelectToken("data.fingerprint") ?? i.SelectToken("Data.Fingerprint"))).ToArray();
                Assert.Equal(new[] { "message-print", "exception-print", null }, prints);
                Assert.Equal("ERROR", (string)(items[0].SelectToken("data.level") ?? items[0].SelectToken("Data.Level")));
            }
        }

        [Fact]
        public void ErrorReporterHandsEventsToLogEntriesReporter()
        {
            using (var listener = new PostListener())
            {
                // ErrorReporter.Instance is static; the ErrorReporter appender configured below
                // forwards each event to whatever reporter is set there.
                ErrorReporter.Instance = new LogEntriesReporter($"http://127.0.0.1:{listener.Port}/logs", "logentries-token");
                var log = Configure("<appender name=\"Under test\" type=\"Calmezo.Connector.ErrorReporter, Calmezo.Connector.Utils\" />");
                log.LogError(new InvalidOperationException("disk full"), "Receipt not printed.");

                var body = listener.WaitFor(1).Single().Item2;
                // The LogEntries body carries level, token and message as pipe-separated fields,
                // and the exception text separately.
                Assert.Contains("| ERROR | logentries-token | Receipt not printed. |", body);
                Assert.Contains("disk full", body);
            }
        }

        [Fact]
        public void ExceptionIsLoggedAtItsSeverity()
        {
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            // MemoryAppender keeps the events in memory, so their levels can be compared directly.
            var memory = new MemoryAppender();
            BasicConfigurator.Configure(repository, memory);
            var log = LogManager.GetLogger(repository.Name, "test");

            // Severity maps to level: Warning() gives Warn, Fatal gives Fatal, Information gives
            // Info, and an exception with no severity set is logged at Error.
            log.Exception(new Exception("a").Warning());
            log.Exception(new Exception("b").SetSeverity(ExceptionSeverity.Fatal));
            log.Exception(new Exception("c").SetSeverity(ExceptionSeverity.Information));
            log.Exception(new Exception("d"));

            Assert.Equal(new[] { Level.Warn, Level.Fatal, Level.Info, Level.Error }, memory.GetEvents().Select(e => e.Level));
        }
    }

    public class UtilityTests
    {
        [Fact]
        public void EncryptedStringRoundTripsWithItsKeyOnly()
        {
            // A 16-character key is accepted; a 9-character string gives null instead of throwing.
            var key = EncryptionKey.Create("0123456789abcdef");
            var encrypted = EncryptedString.Create("merchant secret", key);

            // Decrypting after a trip through the Base64 form shows the serialized text alone is
            // enough to recover the value.
            Assert.Equal("merchant secret", new EncryptedString(encrypted.ToBase64String()).Decrypt(key));
            string decryptedWithOtherKey = null;
            // A wrong key passes if it either throws CryptographicException or yields different
            // text.
            var refused = Record.Exception(() => decryptedWithOtherKey = encrypted.Decrypt(EncryptionKey.Create("fedcba9876543210")));
            Assert.True(refused is System.Security.Cryptography.CryptographicException || decryptedWithOtherKey != "merchant secret");
            Assert.Null(EncryptionKey.Create("too short"));
        }

        [Fact]
        public void NotifyListRaisesChangesUnlessSilenced()
        {
            var list = new NotifyList<string>();
            var actions = new List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => actions.Add(e.Action);

            // Expected events: Add, Replace for the indexer set, Add for Insert, nothing for
            // removing an absent item, Remove for RemoveAt, and from the silenced Add and Clear
            // only a single Reset.
            list.Add("a");
            list[0] = "b";
            list.Insert(0, "c");
            Assert.False(list.Remove("missing"));
            list.RemoveAt(0);
            list.SilentAction(() => { list.Add("d"); list.Clear(); });

            Assert.Equal("Add Replace Add Remove Reset", string.Join(" ", actions));
            Assert.Empty(list);
        }

        [Fact]
        public void ThreadSafeListTakesConcurrentWriters()
        {
            var list = new ThreadSafeList<int>();
            // 1000 concurrent adds; afterwards every value must be present exactly once.
            System.Threading.Tasks.Parallel.For(0, 1000, i => list.Add(i));

            Assert.Equal(1000, list.Count);
            Assert.Equal(Enumerable.Range(0, 1000), list.OrderBy(i => i));
        }

        [Fact]
        public void AsyncQueueProcessorReportsTheErrorOfAnItem()
        {
            var processed = new List<int>();
            Exception reported = null;
            // The handler runs on another thread, hence the lock on processed; item 2 throws.
            var processor = new AsyncQueueProcessor<int>(i => { if (i == 2) throw new InvalidOperationException("item 2"); lock (processed) processed.Add(i); });
            // The handler records the reported exception and marks it handled.
            processor.UnhandledExceptionThrown += (s, e) => { reported = e.Exception; ((HandleableExceptionEventArgs)e).Handled = true; };

            processor.Enqueue(1);
            processor.Enqueue(2);

            Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(5), () => reported != null));
            Assert.Equal("item 2", reported.Message);
            // Only item 1 is in the list, because item 2 threw before it could be added.
            Assert.Equal(new[] { 1 }, processed);
        }

        [Fact]
        public void CommandLineValuesAreReplacedAndRemoved()
        {
            // Replacing an existing switch changes its value in place: "1" becomes "42" and the
            // array keeps its three entries.
            var args = CmdHelper.ReplaceOrAddValue(new[] { "/debug", "/appWatcherPid", "1" }, "/appWatcherPid", "42");
            Assert.Equal("42", CmdHelper.GetValue(args, "/appWatcherPid"));
            Assert.Equal(3, args.Length);
            // RemoveValue drops both the switch and the value after it.
            Assert.Equal(new[] { "/debug" }, CmdHelper.RemoveValue(args, "/appWatcherPid"));
            // ToString quotes each argument and joins them with spaces.
            Assert.Equal("\"/debug\" \"/x\"", CmdHelper.ToString(new[] { "/debug", "/x" }));
        }

        [Fact]
        public void RegistryHelperWritesAndReadsMonosRegistry()
        {
            // A GUID subkey keeps runs from reading each other's values.
            var path = RegistryHelper.CombinePath("SOFTWARE", "CalmezoTests", Guid.NewGuid().ToString("N"));
            RegistryHelper.AccessCurrentUserNodeForWrite(path, key => key.SetValue("Token", "abc"));
            string value = null;
            RegistryHelper.AccessCurrentUserNode(path, key => value = (string)key.GetValue("Token"));
            var missing = false;
            // The third argument runs instead of the action when the node does not exist.
            RegistryHelper.AccessCurrentUserNode(path + "-missing", key => { }, () => missing = true);

            Assert.Equal("abc", value);
            Assert.True(missing);
        }

        [Fact]
        public void LambdaExtractorNamesMemberPaths()
        {
            Assert.Equal("Length", LambdaExtractor.ExtractTypeMemberName<string>(s => s.Length));
            System.Linq.Expressions.Expression<Func<Exception, object>> path = e => e.InnerException.Message;
            // Nested member access gives a dotted path, from the outermost member down.
            Assert.Equal("InnerException.Message", LambdaExtractor.ExtractTypeMemberPathString(path));
        }

        [Fact]
        public void StringDateAndCollectionExtensionsFollowTheirRules()
        {
            var utc = new DateTime(2026, 12, 10, 13, 5, 9, 123, DateTimeKind.Utc);
            // includeMS adds the milliseconds; the default call below drops them. Both end in Z
            // for UTC.
            Assert.Equal("2026-12-10T13:05:09.123Z", utc.ToIso8601String(isUtc: true, includeMS: true));
            Assert.Equal("2026-12-10T13:05:09Z", utc.ToIso8601String());
            var prague = NodaTime.DateTimeZoneProviders.Tzdb["Europe/Prague"];
            // FromUtc converts to the zone's local time, here one hour ahead (13:05 becomes
            // 14:05); ToUtc converts back to the same instant.
            Assert.Equal(new DateTime(2026, 12, 10, 14, 5, 9, 123), utc.FromUtc(prague));
            Assert.Equal(utc, utc.FromUtc(prague).ToUtc(prague));
            // A string with no offset is read as UTC.
            Assert.Equal(utc, "2026-12-10T13:05:09.123".FromIso8601String());

            // trimItems trims each item before joining; skipEmpty drops "", and the two extra
            // arguments wrap the result.
            Assert.Equal("a-b", new[] { " a ", "b " }.MkString("-", trimItems: true));
            Assert.Equal("[a,c]", new[] { "a", "", "c" }.MkString(",", "[", "]", skipEmpty: true));
            // A single argument is a length from the start ("abc" gives "ab"); with two, a start
            // of 2 and a length of 10 is cut down to the one remaining character.
            Assert.Equal("ab", "abc".SafeSubstring(2));
            Assert.Equal("c", "abc".SafeSubstring(2, 10));
            Assert.Equal(new[] { "x" }, new[] { null, "x" }.ExceptNulls());
            // IsNull is false for a value type such as 0.
            Assert.True(((string)null).IsNull() && !0.IsNull());
            // A non-numeric string gives null, while "0" gives 0, so zero is not mistaken for
            // failure.
            Assert.Null("abc".ToInt());
            Assert.Equal(0, "0".ToInt());
        }

        [Fact]
        public void TryReadFastFailsAtOnceWhileAnotherThreadWrites()
        {
            var locker = new ReaderWriterLockSlim();
            using (var writing = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The writer holds the write lock until release is set; writing signals that the
                // lock is held before the read starts.
                var writer = new Thread(() => locker.Write(() => { writing.Set(); release.Wait(); }));
                writer.Start();
                writing.Wait();
                var read = System.Threading.Tasks.Task.Run(() => locker.TryReadFast(() => { }));
                // TryReadFast must return false within 2 seconds instead of waiting for the
                // writer.
                Assert.True(read.Wait(TimeSpan.FromSeconds(2)) && !read.Result);
                // The writer is released only after the read has returned, and is joined so it
                // does not outlive the test.
                release.Set();
                writer.Join();
            }
        }

        [Fact]
        public void EnsureEmptyDirectoryEmptiesARelativeDirectory()
        {
            // A relative path resolves against the current directory.
            var relative = "calmezo-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(relative, "sub", "deeper"));
            File.WriteAllText(Path.Combine(relative, "file.txt"), "");

            // Nested directories and files are removed, but the directory itself stays, which is
            // why the test deletes it afterwards.
            Calmezo.Connector.IO.IOHelper.EnsureEmptyDirectory(relative);

            Assert.Empty(Directory.GetFileSystemEntries(relative));
            Directory.Delete(relative);
        }

        [Fact]
        public void PlatformClientAnswersTheStatusOfAnEmptyAnswer()
        {
            using (var listener = new PostListener())
            {
                // The listener answers any request with 200 and an empty body; the client is
                // expected to report OK with null Commands rather than fail.
                var result = new Calmezo.Connector.ServerApi.V1.RestApiClient($"http://127.0.0.1:{listener.Port}", null, "token").GetAllActive();
                Assert.Equal(HttpStatusCode.OK, result.StatusCode);
                Assert.Null(result.Commands);
            }
        }
    }
}
