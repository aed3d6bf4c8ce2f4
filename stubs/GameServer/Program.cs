// Stand-in for the game servers that ServerQueryService queries (their UDP query port, Valve's A2S
// protocol). For each server in the data file (servers.json beside this program, or the path given
// as the only argument) it answers A2S_INFO and A2S_RULES on 127.0.0.1:<queryPort>, both behind the
// challenge handshake, with the name, map, players and password flag of its data and its mods packed
// into rule chunks the way the game packs them; long answers are split over several packets. It
// answers nothing else.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

var dataPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "servers.json");
var servers = JsonSerializer.Deserialize<List<GameServerData>>(
    File.ReadAllText(dataPath),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

var tasks = new List<Task>();
foreach (var server in servers)
{
    var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, server.QueryPort));
    Console.WriteLine($"Answering '{server.Name}' on 127.0.0.1:{server.QueryPort}");
    tasks.Add(GameServerResponder.AnswerAsync(socket, server));
}

await Task.WhenAll(tasks);

internal sealed record GameServerMod(string WorkshopId, string Name);

internal sealed record GameServerData(
    string Name,
    string Map,
    int Players,
    int MaxPlayers,
    bool Password,
    int QueryPort,
    List<GameServerMod> Mods);

internal static class GameServerResponder
{
    private const int MaxPacketSize = 1400;
    private const int SplitHeaderSize = 12;
    private const int RuleChunkSize = 127;
    private const int SteamAppId = 221100;

    private static readonly byte[] InfoRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x54, .. Encoding.ASCII.GetBytes("Source Engine Query\0")];
    private static readonly byte[] RulesRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x56];

    private static int _answerId;

    public static async Task AnswerAsync(UdpClient socket, GameServerData server)
    {
        var challenge = BitConverter.GetBytes(Random.Shared.Next());
        while (true)
        {
            var received = await socket.ReceiveAsync();
            var packet = received.Buffer;
            // A2S_INFO may come without a challenge at first; A2S_RULES always carries one.
            var isInfo = packet.AsSpan().StartsWith(InfoRequest) && packet.Length <= InfoRequest.Length + 4;
            var isRules = packet.AsSpan().StartsWith(RulesRequest) && packet.Length == RulesRequest.Length + 4;
            if (!isInfo && !isRules)
            {
                continue;
            }

            var given = packet.AsSpan(isInfo ? InfoRequest.Length : RulesRequest.Length);
            byte[] answer = !given.SequenceEqual(challenge)
                ? [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. challenge]
                : isInfo ? BuildInfo(server) : BuildRules(server);
            foreach (var part in Split(answer))
            {
                await socket.SendAsync(part, received.RemoteEndPoint);
            }
        }
    }

    /// <summary>
    /// Header 0x49, protocol, name, map, folder, game, app id (2 bytes), players, max players, bots,
    /// server type, environment, visibility (1 for a password), VAC, version, and the extra data
    /// flag 0x01 with the full 64-bit game id.
    /// </summary>
    private static byte[] BuildInfo(GameServerData server)
    {
        var answer = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
        AddString(answer, server.Name);
        AddString(answer, server.Map);
        AddString(answer, "dayz");
        AddString(answer, "DayZ");
        answer.AddRange(BitConverter.GetBytes((ushort)(SteamAppId & 0xFFFF)));
        answer.AddRange([(byte)server.Players, (byte)server.MaxPlayers, 0, (byte)'d', (byte)'w', (byte)(server.Password ? 1 : 0), 0]);
        AddString(answer, "1.0");
        answer.Add(0x01);
        answer.AddRange(BitConverter.GetBytes((ulong)SteamAppId));
        return answer.ToArray();
    }

    /// <summary>
    /// Header 0x45, rule count (2 bytes), then name and value of each rule, zero-terminated: the map
    /// as "island" and the mod payload in chunks keyed by two bytes, the chunk's index (from 1) and
    /// the chunk count.
    /// </summary>
    private static byte[] BuildRules(GameServerData server)
    {
        var chunks = Escape(BuildModPayload(server)).Chunk(RuleChunkSize).ToList();
        var answer = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x45 };
        answer.AddRange(BitConverter.GetBytes((ushort)(chunks.Count + 1)));
        AddString(answer, "island");
        AddString(answer, server.Map);
        for (var index = 0; index < chunks.Count; index++)
        {
            answer.AddRange([(byte)(index + 1), (byte)chunks.Count, 0]);
            answer.AddRange(chunks[index]);
            answer.Add(0);
        }

        return answer.ToArray();
    }

    /// <summary>
    /// Protocol version, flags byte, DLC flags (2 bytes, none set, so no DLC hashes), mod count, and
    /// per mod its hash (4 bytes), the Workshop id's length in the low four bits of a byte, the id
    /// little-endian, and its name after a length byte; then the signature count (none).
    /// </summary>
    private static byte[] BuildModPayload(GameServerData server)
    {
        var payload = new List<byte> { 3, 0, 0, 0, (byte)server.Mods.Count };
        foreach (var mod in server.Mods)
        {
            var name = Encoding.UTF8.GetBytes(mod.Name);
            payload.AddRange(BitConverter.GetBytes(Fnv1a(name)));
            payload.Add(4);
            payload.AddRange(BitConverter.GetBytes(uint.Parse(mod.WorkshopId)));
            payload.Add((byte)name.Length);
            payload.AddRange(name);
        }

        payload.Add(0);
        return payload.ToArray();
    }

    /// <summary>
    /// Rule values are zero-terminated, so 0x01 becomes 0x01 0x01, 0x00 becomes 0x01 0x02 and 0xFF
    /// becomes 0x01 0x03.
    /// </summary>
    private static byte[] Escape(byte[] payload)
    {
        return payload.SelectMany(value => value switch
        {
            0x01 => new byte[] { 0x01, 0x01 },
            0x00 => new byte[] { 0x01, 0x02 },
            0xFF => new byte[] { 0x01, 0x03 },
            _ => new[] { value }
        }).ToArray();
    }

    /// <summary>
    /// An answer longer than one packet goes out in parts, each headed by 0xFFFFFFFE, the answer id,
    /// the part count, the part's number (from 0) and the packet size (2 bytes).
    /// </summary>
    private static IEnumerable<byte[]> Split(byte[] answer)
    {
        if (answer.Length <= MaxPacketSize)
        {
            return [answer];
        }

        var id = Interlocked.Increment(ref _answerId);
        var parts = answer.Chunk(MaxPacketSize - SplitHeaderSize).ToList();
        return parts.Select((part, number) =>
        {
            var header = new byte[SplitHeaderSize];
            BinaryPrimitives.WriteInt32LittleEndian(header, -2);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), id);
            header[8] = (byte)parts.Count;
            header[9] = (byte)number;
            BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(10), MaxPacketSize);
            return header.Concat(part).ToArray();
        });
    }

    private static void AddString(List<byte> answer, string value)
    {
        answer.AddRange(Encoding.UTF8.GetBytes(value));
        answer.Add(0);
    }

    private static uint Fnv1a(byte[] data)
    {
        var hash = 2166136261;
        foreach (var value in data)
        {
            hash = (hash ^ value) * 16777619;
        }

        return hash;
    }
}
