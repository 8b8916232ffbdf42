// Stand-ins for the lock systems the key cutter plugins talk to over TCP on 127.0.0.1: Assa Abloy Vision,
// Onity, Hotek and a FIAS lock system (the server that the FIAS plugin's client mode connects to).
// Each one answers from what it receives: a key for a room it knows is made, any other room is refused
// with the lock system's own code for an unknown room.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Calmezo.Standins
{
    public abstract class TcpStandin : IDisposable
    {
        readonly TcpListener listener;

        protected TcpStandin(int port, IEnumerable<string> knownRooms)
        {
            KnownRooms = new HashSet<string>(knownRooms);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public HashSet<string> KnownRooms { get; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public List<string> Received { get; } = new List<string>();
        public Action<string> Output { get; set; } = Console.WriteLine;

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();

        /// <summary>The answers to one message received.</summary>
        protected abstract IEnumerable<byte[]> Answer(byte[] message);

        protected static string Ascii(byte[] bytes) => Encoding.GetEncoding("ISO-8859-1").GetString(bytes);

        protected static byte[] Bytes(string text) => Encoding.GetEncoding("ISO-8859-1").GetBytes(text);

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }

                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[4096];
                try
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        var message = buffer.Take(read).ToArray();
                        var text = Ascii(message).Replace("\0", "");
                        lock (Received) Received.Add(text);
                        Output($"{GetType().Name} received: {text.Replace("\x02", "<STX>").Replace("\x03", "<ETX>")}");
                        foreach (var answer in Answer(message))
                        {
                            stream.Write(answer, 0, answer.Length);
                            Thread.Sleep(50);
                        }
                    }
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Assa Abloy Vision: the register message is accepted, a check-in for a known room answers 0, else R.</summary>
    public class VisionStandin : TcpStandin
    {
        public VisionStandin(int port, params string[] knownRooms) : base(port, knownRooms) { }

        protected override IEnumerable<byte[]> Answer(byte[] message)
        {
            var fields = Ascii(message).Split('\x1E');
            var room = fields.Skip(1).FirstOrDefault(f => f.StartsWith("R"))?.Substring(1);
            var code = room == null || KnownRooms.Contains(room) ? "0" : "R";
            yield return Bytes($"\x02" + "00" + code + "\x03");
        }
    }

    /// <summary>Onity: a key for a known room answers CN, else EO.</summary>
    public class OnityStandin : TcpStandin
    {
        public OnityStandin(int port, params string[] knownRooms) : base(port, knownRooms) { }

        protected override IEnumerable<byte[]> Answer(byte[] message)
        {
            var fields = Ascii(message).Split('\xB3');
            var code = fields.Length > 4 && KnownRooms.Contains(fields[4]) ? "CN" : "EO";
            yield return Bytes($"\x02\xB3{code}\xB3\x03");
        }
    }

    /// <summary>Hotek: each card of a message is answered; a known room with code 0, else 6.</summary>
    public class HotekStandin : TcpStandin
    {
        public HotekStandin(int port, params string[] knownRooms) : base(port, knownRooms) { }

        protected override IEnumerable<byte[]> Answer(byte[] message)
        {
            var text = Ascii(message).Trim('\x02', '\x03');
            var fields = text.Split('|');
            var room = fields.FirstOrDefault(f => f.StartsWith("R"))?.Substring(1);
            var cards = int.TryParse(fields.FirstOrDefault(f => f.StartsWith("C"))?.Substring(1), out var count) ? count : 1;
            var code = KnownRooms.Contains(room) ? "0" : "6";
            var address = text.Substring(2, 2) + text.Substring(0, 2);
            return Enumerable.Range(0, cards).Select(i => Bytes($"\x02{address}{code}|M{(code == "0" ? "Card " + (i + 1) + " made" : "Room " + room + " not found")}|\x03"));
        }
    }

    /// <summary>A FIAS lock system as a server: LS is answered by LR, stay alive by LA, KR by KA (AS OK for a known room), LE by LE.</summary>
    public class FiasLockSystemStandin : TcpStandin
    {
        public FiasLockSystemStandin(int port, params string[] knownRooms) : base(port, knownRooms) { }

        protected override IEnumerable<byte[]> Answer(byte[] message)
        {
            var text = Ascii(message).Trim('\x02', '\x03', '\r', '\0');
            var record = text.Length >= 3 ? text.Substring(0, 3) : text;
            switch (record)
            {
                case "LS|": yield return Bytes("\x02LR|RIKR|FLK#G#KCKTRNWSGDDTGADATIGN|\x03\r"); break;
                case "LA|": yield return Bytes("\x02LA|\x03\r"); break;
                case "LE|": yield return Bytes("\x02LE|\x03\r"); break;
                case "KR|": yield return Bytes(KeyAnswer(text)); break;
            }
        }

        public string KeyAnswer(string keyRequest)
        {
            var fields = keyRequest.Split('|');
            var room = fields.FirstOrDefault(f => f.StartsWith("RN"))?.Substring(2);
            var status = KnownRooms.Contains(room) ? "ASOK|" : $"ASNG|CTRoom {room} unknown|";
            return $"\x02KA|{fields.FirstOrDefault(f => f.StartsWith("KC"))}|RN{room}|{status}\x03\r";
        }
    }

    /// <summary>
    /// A FIAS lock system as the client of the connector's FIAS server (server mode): it connects, sends LS,
    /// and answers each KR it receives with a KA as <see cref="FiasLockSystemStandin"/> does.
    /// </summary>
    public class FiasLockSystemClientStandin : IDisposable
    {
        readonly FiasLockSystemStandin answers;
        readonly TcpClient client = new TcpClient();

        public FiasLockSystemClientStandin(params string[] knownRooms)
        {
            answers = new FiasLockSystemStandin(0, knownRooms);
        }

        public List<string> Received { get; } = new List<string>();
        public Action<string> Output { get; set; } = Console.WriteLine;

        public void Connect(string host, int port)
        {
            client.Connect(host, port);
            var stream = client.GetStream();
            var linkStart = Encoding.ASCII.GetBytes($"\x02LS|DA{DateTime.Now:yyMMdd}|TI{DateTime.Now:HHmmss}|\x03\r");
            stream.Write(linkStart, 0, linkStart.Length);
            new Thread(() => Serve(stream)) { IsBackground = true }.Start();
        }

        public void Dispose() => client.Close();

        void Serve(NetworkStream stream)
        {
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (var message in Encoding.ASCII.GetString(buffer, 0, read).Split(new[] { '\x03' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var text = message.Trim('\x02', '\r', '\0');
                        if (text.Length == 0) continue;
                        lock (Received) Received.Add(text);
                        Output($"FIAS lock system received: {text}");
                        if (text.StartsWith("KR|"))
                        {
                            var answer = Encoding.ASCII.GetBytes(answers.KeyAnswer(text));
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }

    static class Program
    {
        // LockSystemStandins vision|onity|hotek|fias PORT ROOM... | fias-client HOST PORT ROOM...
        static void Main(string[] args)
        {
            if (args[0] == "fias-client")
            {
                var lockSystem = new FiasLockSystemClientStandin(args.Skip(3).ToArray());
                lockSystem.Connect(args[1], int.Parse(args[2]));
                Console.WriteLine($"FIAS lock system connected to {args[1]}:{args[2]}");
                Thread.Sleep(Timeout.Infinite);
            }

            var port = int.Parse(args[1]);
            var rooms = args.Skip(2).ToArray();
            TcpStandin standin;
            switch (args[0])
            {
                case "vision": standin = new VisionStandin(port, rooms); break;
                case "onity": standin = new OnityStandin(port, rooms); break;
                case "hotek": standin = new HotekStandin(port, rooms); break;
                default: standin = new FiasLockSystemStandin(port, rooms); break;
            }

            standin.Start();
            Console.WriteLine($"{args[0]} lock system stand-in on 127.0.0.1:{port}, rooms: {string.Join(", ", rooms)}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
