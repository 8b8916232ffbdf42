using System;
using System.Linq;
using System.Text;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modules.KeyCutterModules;
using Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision;
using Calmezo.Connector.Modules.KeyCutterModules.Fias;
using Calmezo.Connector.Modules.KeyCutterModules.Hotek;
using Calmezo.Connector.Modules.KeyCutterModules.Onity;
using Calmezo.Connector.Modules.KeyCutterModules.Vingcard;
using Calmezo.Standins;
using Newtonsoft.Json;
using Xunit;

namespace Calmezo.Connector.Tests
{
    public class KeyCutterTests
    {
        /// <summary>
        /// LockIds carries one room, and the default KeyCutterData is serialized into a JSON
        /// string, since the plugins receive it as text.
        /// </summary>
        static object KeyData(int port, string room, int keyCount = 1, object keyCutterData = null, string keyMode = null, string email = null) => new
        {
            ApiUrl = $"tcp://127.0.0.1:{port}", UserName = "connector", KeyCutterId = "7", KeyCount = keyCount,
            StartUtc = "2026-12-10T13:00:00Z", EndUtc = "2026-12-12T09:00:00Z", LockIds = new[] { room },
            FirstName = "Ada", LastName = "Lovelace", Email = email, ReservationNumber = "R-1", KeyMode = keyMode,
            KeyCutterData = JsonConvert.SerializeObject(keyCutterData ?? new { UserGroup = "Guests", UserType = "Guest" })
        };

        static T Start<T>(T standin) where T : TcpStandin
        {
            standin.Output = line => { };
            standin.Start();
            return standin;
        }

        [Fact]
        public void VisionIssuesKeyInTheEnterpriseTimeZoneAndReportsRefusal()
        {
            using (var vision = Start(new VisionStandin(0, "101")))
            {
                var made = PluginRun.Run(new KeyCutterAssaAbloyVisionPlugin(), "AssaAbloyVisionKeyCutter", KeyData(vision.Port, "101", keyMode: "Duplicate"));
                Assert.Equal(PluginCommandState.Processed, made.State);
                // The plugin sends a register message before the check-in, so the last message
                // received is the check-in.
                var checkIn = vision.Received.Last();
                Assert.Contains("A\x1ER101", checkIn);
                // 13:00Z on the 10th became 1400 and 09:00Z on the 12th became 1000, so the times
                // are sent one hour ahead of UTC, in the zone the plugin is given.
                Assert.Contains("\x1E" + "D202612101400\x1EO202612121000\x1E", checkIn);

                var refused = PluginRun.Run(new KeyCutterAssaAbloyVisionPlugin(), "AssaAbloyVisionKeyCutter", KeyData(vision.Port, "999"));
                Assert.Equal(PluginCommandState.Error, refused.State);
                Assert.Equal(KeyCutterMessages.SpaceDoesNotExistInLockSoftwareErrorMessage.Get(), refused.ErrorMessage);
            }
        }

        [Fact]
        public void VisiOnlineEncodesANewCardThenJoinersOverASignedSession()
        {
            using (var visionline = new VisiOnlineStandin(Ports.Free(), "connector", "sécret", "7") { Output = l => { } })
            {
                visionline.Start();
                // A local function so the encoder id and password can change per call; KeyCount 2
                // asks for two cards.
                object Data(string encoder, string password = "sécret") => new
                {
                    ApiUrl = visionline.ApiUrl, UserName = "connector", Password = password, KeyCutterId = encoder, KeyCount = 2,
                    EndUtc = "2026-12-12T09:00:00Z", LockIds = new[] { "101" }, KeyCutterData = "{}"
                };

                var made = PluginRun.Run(new VingcardPlugin(), "VisiOnlineKeyCutter", Data("7"));
                Assert.Equal(PluginCommandState.Processed, made.State);
                // Query strings are cut off, so only method and path are compared.
                var calls = visionline.Calls.Select(c => c.Split('?')[0]).ToArray();
                // The first card for KeyCount 2 is a new card and the second a joiner, both posted
                // within the one session opened first.
                Assert.Equal(new[] { "POST /api/sessions", "POST /api/cards", "POST /api/cards" }, calls.Take(3));
                // The session is closed last; only the path prefix is checked, since the session
                // id follows it.
                Assert.StartsWith("DELETE /api/sessions/", calls[3]);

                var refused = PluginRun.Run(new VingcardPlugin(), "VisiOnlineKeyCutter", Data("8"));
                Assert.Equal(PluginCommandState.Error, refused.State);
                Assert.Equal("Encoder 8 not found.", refused.ErrorMessage);

                var wrongPassword = PluginRun.Run(new VingcardPlugin(), "VisiOnlineKeyCutter", Data("7", "secret"));
                Assert.Equal(PluginCommandState.Error, wrongPassword.State);
                Assert.Equal("Invalid credentials.", wrongPassword.ErrorMessage);
            }
        }

        [Fact]
        public void OnityMakesKeyForKnownRoomAndRefusesOther()
        {
            using (var onity = Start(new OnityStandin(0, "101")))
            {
                Assert.Equal(PluginCommandState.Processed, PluginRun.Run(new KeyCutterOnityModule(), "OnityKeyCutter", KeyData(onity.Port, "101")).State);
                // Single checks that one message was sent for one key; it carries the key cutter
                // id 7 and the room 101 between 0xB3 separators.
                Assert.Contains("\xB3" + "CN1\xB3" + "7\xB3" + "E\xB3" + "101\xB3", onity.Received.Single());

                var refused = PluginRun.Run(new KeyCutterOnityModule(), "OnityKeyCutter", KeyData(onity.Port, "999"));
                Assert.Equal(PluginCommandState.Error, refused.State);
                // EO must be reported with the text "Requested room".
                Assert.Equal("Requested room", refused.ErrorMessage);
            }
        }

        [Fact]
        public void TestingDataErrorEndsInErrorWithoutCallingTheLockSystem()
        {
            using (var vision = Start(new VisionStandin(0, "101")))
            {
                // TestingData with IsError set makes the plugin end with the given message before
                // it connects.
                var data = KeyData(vision.Port, "101", keyCutterData: new { TestingData = new { IsError = true, ErrorMessage = "Simulated failure" } });
                var result = PluginRun.Run(new KeyCutterAssaAbloyVisionPlugin(), "AssaAbloyVisionKeyCutter", data);

                Assert.Equal(PluginCommandState.Error, result.State);
                Assert.Equal("Simulated failure", result.ErrorMessage);
                // Nothing received proves no message reached the lock system.
                Assert.Empty(vision.Received);
            }
        }

        [Fact]
        public void HotekSendsOneMessagePerPhysicalKeyAndAMobileKeyByEmail()
        {
            using (var hotek = Start(new HotekStandin(0, "101")))
            {
                var physical = PluginRun.Run(new KeyCutterHotekPlugin(), "HotekKeyCutter", KeyData(hotek.Port, "101", keyCount: 2));
                Assert.Equal(PluginCommandState.Processed, physical.State);
                Assert.Equal(new[] { "\x02" + "0701I|", "\x02" + "0701G|" }, hotek.Received.Select(m => m.Substring(0, 7)));

                // A Hotek mobile key without encoder keys is sent to the guest's email, so it
                // needs Email in the data.
                var mobile = PluginRun.Run(new KeyCutterHotekPlugin(), "HotekKeyCutter",
                    KeyData(hotek.Port, "101", keyCutterData: new { MobileKeyType = "Hotek", EncoderKeys = false }, email: "ada@example.org"));
                Assert.Equal(PluginCommandState.Processed, mobile.State);
                // Last is the mobile key message, sent after the two physical ones.
                Assert.StartsWith("\x02" + "9601I|R101|", hotek.Received.Last());
                Assert.Contains("|Eada@example.org|", hotek.Received.Last());

                // No email is given, so the plugin ends in Error with the missing-information
                // message for guestEmail.
                var noEmail = PluginRun.Run(new KeyCutterHotekPlugin(), "HotekKeyCutter",
                    KeyData(hotek.Port, "101", keyCutterData: new { MobileKeyType = "Hotek", EncoderKeys = false }));
                Assert.Equal(PluginCommandState.Error, noEmail.State);
                Assert.Equal(KeyCutterMessages.MissingInformationErrorMessage.Get("guestEmail"), noEmail.ErrorMessage);

                var refused = PluginRun.Run(new KeyCutterHotekPlugin(), "HotekKeyCutter", KeyData(hotek.Port, "999"));
                Assert.Equal("Physical key: " + KeyCutterMessages.SpaceDoesNotExistInLockSoftwareErrorMessage.Get(), refused.ErrorMessage);
            }
        }

        [Fact]
        public void HotekResponsesAreParsedByCode()
        {
            var problem = new HotekResponse(Encoding.ASCII.GetBytes("\x02" + "01071|MDisk full|\x03"));
            Assert.False(problem.IsSuccessful);
            Assert.Equal("1", problem.HotekResponseCode);
            // The text after M is placed into the lock-software-problem message.
            Assert.Equal(KeyCutterMessages.LockSoftwareProblemErrorMessage.Get("Disk full"), problem.StandardResponseMessage);
            // Code 0 with no text is a success.
            Assert.True(new HotekResponse(Encoding.ASCII.GetBytes("\x02" + "01070|\x03")).IsSuccessful);
            // Bytes with no STX framing and no code after the address are rejected with an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new HotekResponse(Encoding.ASCII.GetBytes("0107")));
        }

        [Fact]
        public void FiasClientModeSendsKeyRequestAndReadsKeyAnswer()
        {
            using (var fias = Start(new FiasLockSystemStandin(0, "101")))
            {
                var made = PluginRun.Run(new FiasPlugin(), "FiasProtocol", KeyData(fias.Port, "101", keyCount: 2));
                Assert.Equal(PluginCommandState.Processed, made.State);
                var request = fias.Received.Single(m => m.Contains("KR|"));
                // Traced from KeyData: K#2 is keyCount 2, G#R-1 the reservation number, KC7 the
                // key cutter id, RN101 the room, GD261212 and GA261210 the departure and arrival
                // dates as yyMMdd, and DT10:00 the 09:00Z end one hour ahead of UTC.
                Assert.Contains("KR|K#2|G#R-1|KC7|KTN|RN101|WS7|GD261212|DT10:00|GA261210|", request);

                var refused = PluginRun.Run(new FiasPlugin(), "FiasProtocol", KeyData(fias.Port, "999"));
                Assert.Equal(PluginCommandState.Error, refused.State);
                // The plugin reports the CT text of a refused KA as its error message.
                Assert.Equal("Room 999 unknown", refused.ErrorMessage);
            }
        }

        [Fact]
        public void FiasServerModeCarriesKeyRequestsToTheConnectedLockSystem()
        {
            var port = Ports.Free();
            // In server mode the connector's FiasServer listens and the lock system connects to it
            // as a client.
            var server = new Modularity.Fias.FiasServer(port, "127.0.0.1");
            server.Start();
            using (var lockSystem = new FiasLockSystemClientStandin("101") { Output = l => { } })
            {
                lockSystem.Connect("127.0.0.1", port);
                Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(5), () => { lock (lockSystem.Received) return lockSystem.Received.Count(m => m.StartsWith("LA|")) >= 2; }));

                // The server is passed in, so the KR goes over the lock system's connection rather
                // than to the port in ApiUrl.
                var made = PluginRun.Run(new FiasPlugin(), "FiasProtocol", KeyData(port, "101"), server);
                // A null result fails here with everything the lock system received as the
                // message.
                Assert.True(made != null, string.Join(" / ", lockSystem.Received));
                Assert.Equal(PluginCommandState.Processed, made.State);
                Assert.Contains(lockSystem.Received, m => m.StartsWith("KR|K#1|") && m.Contains("|RN101|"));
            }

            // Stopped after the lock system's connection is closed by its Dispose.
            server.Stop();
        }

        /// <summary>A lock system that takes a request and closes the connection without answering it.</summary>
        class ClosingLockSystem : VisionStandin
        {
            /// <summary>
            /// When true, messages without a field starting with R, such as the Vision register
            /// message, get the normal Vision answer.
            /// </summary>
            readonly bool answersRegister;
            public ClosingLockSystem(bool answersRegister) : base(0, "101") { this.answersRegister = answersRegister; }
            /// <summary>
            /// Answer is not an iterator here, so the throw happens as soon as TcpStandin.Serve
            /// calls it; Serve catches it and disposes the client, which closes the connection
            /// before anything is written.
            /// </summary>
            protected override System.Collections.Generic.IEnumerable<byte[]> Answer(byte[] message) =>
                answersRegister && !Ascii(message).Contains("\x1ER") ? base.Answer(message) : throw new System.IO.IOException("Closed without an answer.");
        }

        [Fact]
        public void LockSystemClosingTheConnectionWithoutAnAnswerEndsInError()
        {
            // silent closes on the first message of any plugin; closingAtCheckIn lets the Vision
            // register through and closes at the check-in.
            using (var silent = Start(new ClosingLockSystem(false)))
            using (var closingAtCheckIn = Start(new ClosingLockSystem(true)))
            {
                var cannotReach = KeyCutterMessages.CannotReachLockSoftwareErrorMessage.Get();
                // With ?. a null result makes the assertion fail instead of throwing
                // NullReferenceException.
                Assert.Equal(cannotReach, PluginRun.Run(new KeyCutterOnityModule(), "OnityKeyCutter", KeyData(silent.Port, "101"))?.ErrorMessage);
                Assert.Equal(cannotReach, PluginRun.Run(new FiasPlugin(), "FiasProtocol", KeyData(silent.Port, "101"))?.ErrorMessage);
                // Vision must also report cannot-reach when the connection closes after the
                // register message was answered.
                Assert.Equal(cannotReach, PluginRun.Run(new KeyCutterAssaAbloyVisionPlugin(), "AssaAbloyVisionKeyCutter", KeyData(closingAtCheckIn.Port, "101"))?.ErrorMessage);
            }
        }

        [Fact]
        public void VisionAndOnityResponseCodesAreRead()
        {
            // The response code is read from the byte after the two zeros inside the STX and ETX
            // framing.
            Assert.Equal("R", new VisionResponse(new byte[] { 0x02, (byte)'0', (byte)'0', (byte)'R', 0x03 }).ResponseCode);
            // A single byte with no framing gives a null code rather than an exception.
            Assert.Null(new VisionResponse(new byte[] { (byte)'0' }).ResponseCode);
            // ISO-8859-1 is used because it maps 0xB3 to one byte, whereas Encoding.ASCII would
            // write a question mark for it.
            Assert.True(new OnityResponse(Encoding.GetEncoding("ISO-8859-1").GetBytes("\x02\xB3" + "CN1\xB3\x03")).IsSuccessful);
            // The code ET is mapped to the text "Stuck card".
            Assert.Equal("Stuck card", new OnityResponse(Encoding.GetEncoding("ISO-8859-1").GetBytes("\x02\xB3" + "ET\xB3\x03")).Response);
        }
    }
}
