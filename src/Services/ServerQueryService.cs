using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using FenriTra.App.Models;

namespace FenriTra.App.Services;

/// <summary>
/// The game server's own UDP query (Valve's A2S protocol): A2S_INFO for the status and the ping,
/// A2S_RULES for the rules, in which the game publishes its loaded mods.
/// </summary>
public sealed class ServerQueryService : IServerQueryService
{
    private const byte InfoRequest = 0x54;
    private const byte InfoAnswer = 0x49;
    private const byte RulesRequest = 0x56;
    private const byte RulesAnswer = 0x45;
    private const byte ChallengeAnswer = 0x41;
    private const string RulesSource = "A2S_RULES";

    private static readonly byte[] InfoPayload = Encoding.ASCII.GetBytes("Source Engine Query\0");
    private static readonly byte[] NoChallenge = [0xFF, 0xFF, 0xFF, 0xFF];

    private readonly ILoggingService _loggingService;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// The timeout applies to each answer awaited; it defaults to three seconds.
    /// </summary>
    public ServerQueryService(ILoggingService loggingService, TimeSpan? timeout = null)
    {
        _loggingService = loggingService;
        _timeout = timeout ?? TimeSpan.FromSeconds(3);
    }

    public async Task<ServerQueryDiscoveryResult> DiscoverAsync(LauncherServer server, bool includeModDiscovery = true, CancellationToken cancellationToken = default)
    {
        var port = server.QueryPort > 0 ? server.QueryPort : server.Port;
        var endpoint = $"{server.IP}:{port}";
        try
        {
            using var client = new UdpClient();
            client.Connect(server.IP, port);

            // A2S_INFO carries no challenge until the server hands one out.
            var (info, pingMilliseconds) = await RequestAsync(client, InfoRequest, InfoPayload, [], InfoAnswer, cancellationToken);
            var reader = new PacketReader(info, 1);
            reader.ReadByte();
            var serverName = reader.ReadString();
            var mapName = reader.ReadString();
            reader.ReadString();
            reader.ReadString();
            reader.Skip(2);
            var playerCount = reader.ReadByte();
            var maxPlayers = reader.ReadByte();
            // Bots, server type and environment come before the visibility byte, 1 for a password.
            reader.Skip(3);
            var isPasswordProtected = reader.ReadByte() == 1;

            var rules = new Dictionary<string, string>();
            var mods = new List<DiscoveredServerMod>();
            int? inferredModCount = null;
            var message = "Server answered.";
            if (includeModDiscovery)
            {
                try
                {
                    var (rulesAnswer, _) = await RequestAsync(client, RulesRequest, [], NoChallenge, RulesAnswer, cancellationToken);
                    var rawRules = ReadRules(rulesAnswer);
                    foreach (var (key, value) in rawRules)
                    {
                        rules[Encoding.UTF8.GetString(key)] = Encoding.UTF8.GetString(value);
                    }

                    inferredModCount = DecodeMods(rawRules, mods);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    message = $"Rules query of {endpoint} failed: {DescribeFailure(ex)}";
                    _loggingService.Warn(message);
                }
            }

            return new ServerQueryDiscoveryResult
            {
                Success = true,
                IsOnline = true,
                PingMilliseconds = pingMilliseconds,
                PlayerCount = playerCount,
                MaxPlayers = maxPlayers,
                IsPasswordProtected = isPasswordProtected,
                ServerName = serverName,
                MapName = mapName,
                Rules = rules,
                DiscoveredMods = mods,
                InferredWorkshopIds = mods.Where(mod => mod.HasRealWorkshopId).Select(mod => mod.WorkshopId).ToList(),
                InferredModCount = inferredModCount,
                Message = message
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new ServerQueryDiscoveryResult
            {
                Success = false,
                Message = $"Query of {endpoint} failed: {DescribeFailure(ex)}"
            };
        }
    }

    private string DescribeFailure(Exception exception)
    {
        return exception is OperationCanceledException
            ? $"no answer within {_timeout.TotalMilliseconds:0} ms."
            : exception.Message;
    }

    /// <summary>
    /// Sends the request with the given challenge; a 0x41 answer hands out the challenge that the
    /// request is repeated with. The time is that of the round trip that brought the answer.
    /// </summary>
    private async Task<(byte[] Answer, long Milliseconds)> RequestAsync(
        UdpClient client,
        byte request,
        byte[] payload,
        byte[] challenge,
        byte expected,
        CancellationToken cancellationToken)
    {
        byte[] Packet(byte[] withChallenge) => [0xFF, 0xFF, 0xFF, 0xFF, request, .. payload, .. withChallenge];

        var stopwatch = Stopwatch.StartNew();
        await client.SendAsync(Packet(challenge), cancellationToken);
        var answer = await ReceiveAsync(client, cancellationToken);
        if (answer[0] == ChallengeAnswer)
        {
            stopwatch.Restart();
            await client.SendAsync(Packet(answer[1..5]), cancellationToken);
            answer = await ReceiveAsync(client, cancellationToken);
        }

        if (answer[0] != expected)
        {
            throw new InvalidDataException($"unexpected answer type 0x{answer[0]:X2}.");
        }

        return (answer, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Returns the answer without its 0xFFFFFFFF header. A long answer comes split: each packet
    /// starts with 0xFFFFFFFE, the answer id (4 bytes), the packet count, the packet's number and the
    /// split size (2 bytes), and the joined parts hold the whole answer, header included.
    /// </summary>
    private async Task<byte[]> ReceiveAsync(UdpClient client, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(_timeout);
        var parts = new SortedDictionary<byte, byte[]>();
        var packetCount = 1;
        while (parts.Count < packetCount)
        {
            var packet = (await client.ReceiveAsync(timeoutSource.Token)).Buffer;
            if (BinaryPrimitives.ReadInt32LittleEndian(packet) == -1)
            {
                return packet[4..];
            }

            packetCount = packet[8];
            parts[packet[9]] = packet[12..];
        }

        return parts.Values.SelectMany(part => part).Skip(4).ToArray();
    }

    /// <summary>
    /// The answer holds a 2-byte rule count and then each rule's name and value, zero-terminated.
    /// </summary>
    private static List<(byte[] Key, byte[] Value)> ReadRules(byte[] answer)
    {
        var reader = new PacketReader(answer, 1);
        var count = reader.ReadUInt16();
        var rules = new List<(byte[] Key, byte[] Value)>();
        for (var index = 0; index < count; index++)
        {
            rules.Add((reader.ReadRawString(), reader.ReadRawString()));
        }

        return rules;
    }

    /// <summary>
    /// The game packs its mod list into rules with a 2-byte key: the chunk's index (from 1) and the
    /// chunk count. The joined values are unescaped (0x01 0x01 is 0x01, 0x01 0x02 is 0x00, 0x01 0x03
    /// is 0xFF) and then hold: protocol version, flags byte, DLC flags (2 bytes, a 4-byte hash for
    /// each set bit), mod count, and per mod its 4-byte hash, a byte whose low four bits give the
    /// length of the Workshop id that follows (little-endian), and its name after a length byte.
    /// Returns the mod count, or null when no rule holds a chunk.
    /// </summary>
    private static int? DecodeMods(List<(byte[] Key, byte[] Value)> rules, List<DiscoveredServerMod> mods)
    {
        var chunks = rules.Where(rule => rule.Key.Length == 2).OrderBy(rule => rule.Key[0]).ToList();
        if (chunks.Count == 0)
        {
            return null;
        }

        // Each unescaped byte keeps the chunk it came from, so a mod can name its rule.
        var payload = new List<byte>();
        var chunkOfByte = new List<int>();
        var escaped = false;
        for (var chunk = 0; chunk < chunks.Count; chunk++)
        {
            foreach (var value in chunks[chunk].Value)
            {
                if (!escaped && value == 0x01)
                {
                    escaped = true;
                    continue;
                }

                payload.Add(!escaped ? value : value switch { 0x02 => (byte)0x00, 0x03 => (byte)0xFF, _ => value });
                chunkOfByte.Add(chunk);
                escaped = false;
            }
        }

        var reader = new PacketReader(payload.ToArray(), 2);
        var dlcFlags = reader.ReadUInt16();
        reader.Skip(4 * BitOperations.PopCount(dlcFlags));
        var modCount = reader.ReadByte();
        for (var index = 0; index < modCount; index++)
        {
            var chunk = chunks[chunkOfByte[reader.Offset]];
            reader.Skip(4);
            var idLength = reader.ReadByte() & 0x0F;
            var workshopId = 0UL;
            for (var shift = 0; shift < idLength * 8; shift += 8)
            {
                workshopId |= (ulong)reader.ReadByte() << shift;
            }

            var name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
            mods.Add(new DiscoveredServerMod
            {
                WorkshopId = workshopId.ToString(),
                Name = name,
                SourceKey = Encoding.UTF8.GetString(chunk.Key),
                SourceValue = Encoding.UTF8.GetString(chunk.Value),
                Source = RulesSource,
                Confidence = "exact"
            });
        }

        return modCount;
    }

    private sealed class PacketReader
    {
        private readonly byte[] _data;

        public PacketReader(byte[] data, int offset)
        {
            _data = data;
            Offset = offset;
        }

        public int Offset { get; private set; }

        public void Skip(int count) => Offset += count;

        public byte ReadByte() => _data[Offset++];

        public ushort ReadUInt16()
        {
            var value = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(Offset));
            Offset += 2;
            return value;
        }

        public byte[] ReadBytes(int count)
        {
            var value = _data[Offset..(Offset + count)];
            Offset += count;
            return value;
        }

        public byte[] ReadRawString()
        {
            var end = Array.IndexOf(_data, (byte)0, Offset);
            var value = ReadBytes(end - Offset);
            Offset++;
            return value;
        }

        public string ReadString() => Encoding.UTF8.GetString(ReadRawString());
    }
}
