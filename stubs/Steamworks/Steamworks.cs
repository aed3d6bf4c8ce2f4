// Stand-in for the Steam client library (the Steamworks API that SteamWorkshopService calls).
// The Steam client can't be had on these machines, so this plays it on a folder of this machine:
// FENRITRA_STEAM_STANDIN_DIR names it, workshop/<id>/ holds the items it can serve, downloads are
// copied into steamapps/workshop/downloads/<id>/ and moved into steamapps/workshop/content/221100/<id>/
// once complete, and subscribed/<id> marks a subscribed item.
// Only the members that SteamWorkshopService uses are here.
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamClient
    {
        private const string StandInDirectoryVariable = "FENRITRA_STEAM_STANDIN_DIR";

        internal static string? Root { get; private set; }

        public static bool IsValid => Root is not null;

        public static bool IsLoggedOn => Root is not null;

        internal static uint AppId { get; private set; }

        public static void Init(uint appId, bool asyncCallbacks)
        {
            string? root = Environment.GetEnvironmentVariable(StandInDirectoryVariable);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                throw new InvalidOperationException("Steam is not running (the Steam stand-in folder is not set).");
            }

            AppId = appId;
            Root = root;
        }

        public static void Shutdown() => Root = null;

        internal static string RequireRoot() => Root ?? throw new InvalidOperationException("SteamClient is not initialized.");
    }

    public static class SteamUGC
    {
        public static Task<Ugc.Item?> QueryFileAsync(PublishedFileId fileId)
        {
            string root = SteamClient.RequireRoot();
            string source = Path.Combine(root, "workshop", fileId.Value.ToString());
            Ugc.Item? item = Directory.Exists(source) ? new Ugc.Item(new Ugc.ItemState(root, fileId.Value, source)) : null;
            return Task.FromResult(item);
        }
    }
}

namespace Steamworks.Data
{
    public readonly struct PublishedFileId
    {
        public PublishedFileId(ulong value) => Value = value;

        public ulong Value { get; }

        public static implicit operator PublishedFileId(ulong value) => new(value);
    }
}

namespace Steamworks.Ugc
{
    /// <summary>
    /// Holds the item's live state, so that copies of the Item struct read the same download counters.
    /// </summary>
    internal sealed class ItemState
    {
        public ItemState(string root, ulong id, string source)
        {
            Root = root;
            Id = id;
            Source = source;
        }

        public string Root { get; }
        public ulong Id { get; }
        public string Source { get; }
        public long BytesDownloaded;
        public long BytesTotal;

        public string SubscriptionMarker => Path.Combine(Root, "subscribed", Id.ToString());

        public string Destination => Path.Combine(Root, "steamapps", "workshop", "content", SteamClient.AppId.ToString(), Id.ToString());

        public string Staging => Path.Combine(Root, "steamapps", "workshop", "downloads", Id.ToString());
    }

    public readonly struct Item
    {
        private readonly ItemState _state;

        internal Item(ItemState state) => _state = state;

        public bool IsSubscribed => File.Exists(_state.SubscriptionMarker);

        public long DownloadBytesDownloaded => Interlocked.Read(ref _state.BytesDownloaded);

        public long DownloadBytesTotal => Interlocked.Read(ref _state.BytesTotal);

        public Task<bool> Subscribe()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_state.SubscriptionMarker)!);
            File.WriteAllText(_state.SubscriptionMarker, string.Empty);
            return Task.FromResult(true);
        }

        public Task<bool> Unsubscribe()
        {
            File.Delete(_state.SubscriptionMarker);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Copies the item's files into the downloads folder, reporting the fraction copied, and
        /// replaces the item's content folder with it after the last byte. An exception from the
        /// progress callback ends the download and leaves the content folder as it was.
        /// </summary>
        public async Task<bool> DownloadAsync(Action<float>? progress = null, int millisecondsUpdateDelay = 60, CancellationToken ct = default)
        {
            string[] files = Directory.GetFiles(_state.Source, "*", SearchOption.AllDirectories);
            Interlocked.Exchange(ref _state.BytesTotal, files.Sum(file => new FileInfo(file).Length));
            Interlocked.Exchange(ref _state.BytesDownloaded, 0);
            long total = Math.Max(1, _state.BytesTotal);
            byte[] buffer = new byte[81920];
            foreach (string file in files)
            {
                string target = Path.Combine(_state.Staging, Path.GetRelativePath(_state.Source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using FileStream input = File.OpenRead(file);
                await using FileStream output = File.Create(target);
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    long done = Interlocked.Add(ref _state.BytesDownloaded, read);
                    progress?.Invoke((float)done / total);
                }
            }

            progress?.Invoke(1f);
            if (Directory.Exists(_state.Destination))
            {
                Directory.Delete(_state.Destination, true);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_state.Destination)!);
            Directory.Move(_state.Staging, _state.Destination);
            return true;
        }
    }
}
