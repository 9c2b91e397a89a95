/*
 * Loads each game's pictures into an in-memory cache and fills gaps on disk from one background
 * worker thread. Update and Reload put Refresh actions into a blocking queue, and the worker runs
 * them one at a time, pausing while the busy callback returns true. Refresh first publishes what
 * is already on disk. It then grabs a video frame as a thumbnail, scrapes art links when the game
 * has none, and downloads wanted files, republishing after each change through the Changed event
 * on the worker thread. Failed URLs and scrapes are timestamped and skipped for ten minutes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ace.Core.Art;
using Ace.Core.Catalog;
using Ace.Core.Library;
using Ace.Core.Media;
using Ace.Core.Settings;

namespace Ace.App.Art;

/// <summary>
/// Frozen images for one game; a slot is null when its file is missing or cannot be decoded.
/// </summary>
public sealed record GameArtImages(
    ImageSource? Thumb, ImageSource? Logo, ImageSource? Flyer, ImageSource? Marquee, ImageSource? Cover);

/// Thumbnails, logos, flyers, marquees and covers, fetched off the UI
/// thread and kept in memory once loaded.
public sealed class GameArt : IDisposable
{
    /// <summary>
    /// Pixel height of grabbed thumbnail frames and also the decode height of every picture loaded,
    /// so large art is scaled down in memory.
    /// </summary>
    private const int ThumbHeight = 480;
    /// <summary>
    /// Seek position in seconds used when the game info gives no thumbnail time.
    /// </summary>
    private const double FallbackThumbSeconds = 60;
    /// <summary>
    /// How long a failed download URL or scrape is skipped before it may be tried again.
    /// </summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    private readonly ArtResolver _resolver;
    private readonly GameInfo _info;
    private readonly AceSettings _settings;
    private readonly Func<bool> _isBusy;
    private readonly string _log;
    private readonly bool _previews;
    private readonly HttpClient _http;
    private readonly Thread _worker;
    /// <summary>
    /// Latest images per game id, replaced whole on each Load; keys ignore case, like the other id
    /// and URL sets.
    /// </summary>
    private readonly ConcurrentDictionary<string, GameArtImages> _images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last failure, keyed either by URL or by "scrape:" plus the game id, so both
    /// kinds share one table.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _failedAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly BlockingCollection<Action> _work = new();
    /// <summary>
    /// Game ids already queued by Update, guarded by locking the set itself.
    /// </summary>
    private readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);

    public GameArt(ArtResolver resolver, GameInfo info, AceSettings settings, AppPaths paths,
        bool previews, Func<bool> isBusy)
    {
        _resolver = resolver;
        _info = info;
        _settings = settings;
        _isBusy = isBusy;
        _previews = previews;
        _log = Path.Combine(paths.Logs, "art.log");
        // One client for the object's lifetime; the 30 second timeout surfaces as
        // TaskCanceledException, which Refresh and Scrape catch.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "ACE/" + typeof(GameArt).Assembly.GetName().Version!.ToString(3));
        // A background thread does not keep the process alive, and the lower priority keeps
        // decoding and downloads behind other work.
        _worker = new Thread(Work) { IsBackground = true, Name = "art", Priority = ThreadPriority.BelowNormal };
        _worker.Start();
    }

    /// <summary>
    /// Raised with a game id after each Load, on the worker thread, so WPF handlers must marshal to
    /// the UI thread before touching controls.
    /// </summary>
    public event Action<string>? Changed;

    public GameArtImages? For(string gameId)
        => _images.TryGetValue(gameId, out var value) ? value : null;

    public ArtResolver Resolver => _resolver;

    /// Downloads through the same HTTP client.
    public Task<string> GetTextAsync(string url) => _http.GetStringAsync(url);
    public Task<byte[]> GetBytesAsync(string url) => _http.GetByteArrayAsync(url);

    /// Refreshes one game's pictures on the worker, whether or not it was queued before.
    public void Reload(LibraryEntry entry)
        => _work.Add(() => Refresh(entry));

    /// Queues each game once for a refresh on the worker.
    public void Update(IEnumerable<LibraryEntry> entries)
    {
        foreach (var entry in entries)
        {
            lock (_queued)
            {
                // Add returns false for a game already queued since the last CheckAgain, so that
                // game is skipped.
                if (!_queued.Add(entry.GameId))
                    continue;
            }
            _work.Add(() => Refresh(entry));
        }
    }

    /// Lets every game be queued again.
    public void CheckAgain()
    {
        lock (_queued)
            _queued.Clear();
    }

    private void Work()
    {
        // Blocks until work arrives, and the loop ends once Dispose calls CompleteAdding and the
        // queue is drained.
        foreach (var work in _work.GetConsumingEnumerable())
        {
            // Polls every half second, so no work starts while the app reports busy.
            while (_isBusy())
                Thread.Sleep(500);
            // A failing item is logged and the loop goes on; out-of-memory is left to propagate.
            try { work(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Log(ex.Message); }
        }
    }

    private void Refresh(LibraryEntry entry)
    {
        var meta = _info.For(entry.GameId, entry.Game);
        // What is already there goes up first, and again once there is a thumbnail.
        Load(entry);
        // Writes a thumbnail only when none exists yet, and reloads the images itself after
        // writing.
        MakeThumb(entry, meta);
        // Games without published art are looked up on the database site; the result is kept on disk.
        if (meta.Art.Count == 0 && _settings.DownloadArt)
            meta = meta with { Art = Scrape(entry.GameId, meta.Title) };

        // Each wanted picture is downloaded; a link that failed is not tried again for a while.
        foreach (var (art, file) in _resolver.WantedDownloads(
            entry.GameId, meta, _settings.DownloadArt))
        {
            // A URL that failed less than ten minutes ago is skipped; a failure at 12:00 allows a
            // retry from 12:10.
            if (_failedAt.TryGetValue(art.Url, out var failed)
                && DateTime.UtcNow - failed < RetryAfter)
                continue;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Blocks the worker until the whole file is in memory, then writes it.
                File.WriteAllBytes(file, _http.GetByteArrayAsync(art.Url).GetAwaiter().GetResult());
                // Republishes after each file, so pictures appear one by one.
                Load(entry);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // Overwrites any earlier failure time, restarting the ten-minute window.
                _failedAt[art.Url] = DateTime.UtcNow;
                Log($"{art.Url}: {ex.Message}");
            }
        }
    }

    /// Scrape results are remembered on disk, so the site is searched once per game.
    private IReadOnlyList<ArtRef> Scrape(string gameId, string title)
    {
        string path = Path.Combine(_resolver.ArtFolder(gameId), "scraped.txt");
        // A cache file, even an empty one, stops any new search; lines that do not split into
        // exactly three tab-separated parts are dropped.
        if (File.Exists(path))
            return File.ReadAllLines(path).Select(l => l.Split('\t'))
                .Where(p => p.Length == 3).Select(p => new ArtRef(p[0], p[1], p[2])).ToList();
        if (_failedAt.TryGetValue("scrape:" + gameId, out var tried)
            && DateTime.UtcNow - tried < RetryAfter)
            return [];
        try
        {
            var results = _http.GetStringAsync(
                LaunchBoxScraper.SearchUrl(title)).GetAwaiter().GetResult();
            IReadOnlyList<ArtRef> art = Array.Empty<ArtRef>();
            // When no matching game is found, the empty list is still written, so the site is not
            // searched again.
            if (LaunchBoxScraper.FindGame(results, title) is { } gamePath)
            {
                string page = LaunchBoxScraper.Site + gamePath;
                art = LaunchBoxScraper.ParseArt(_http.GetStringAsync(page).GetAwaiter().GetResult(), page);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // One line per picture holding type, URL and source separated by tabs, the format read
            // back above.
            File.WriteAllLines(path, art.Select(a => $"{a.Type}\t{a.Url}\t{a.Source}"));
            Log($"scraped {title}: {art.Count} pictures");
            return art;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _failedAt["scrape:" + gameId] = DateTime.UtcNow;
            Log($"scrape {title}: {ex.Message}");
            return [];
        }
    }

    private void MakeThumb(LibraryEntry entry, GameMeta meta)
    {
        // Prefers the first playable version, otherwise the first of any; Load picks the same way,
        // so the thumbnail path matches.
        var version = entry.Versions.FirstOrDefault(v => v.Playable) ?? entry.Versions.FirstOrDefault();
        // No versions, or previews turned off, means no thumbnail.
        if (version is null || !_previews)
            return;
        string path = _resolver.ThumbPath(entry.GameId, version.Key);
        if (File.Exists(path))
            return;
        double at = meta.ThumbSeconds ?? FallbackThumbSeconds;
        byte[]? bgra = Previews.GrabFrame(version.VideoPath, at, ThumbHeight, out int width, out int height);
        // A null result means no frame was grabbed, and nothing is written.
        if (bgra is null)
            return;
        // Stride is width times four bytes for 32-bit BGRA, so a frame 640 wide gives 2560.
        var bitmap = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, bgra, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var stream = File.Create(path))
            encoder.Save(stream);
        Load(entry);
    }

    private void Load(LibraryEntry entry)
    {
        var version = entry.Versions.FirstOrDefault(v => v.Playable) ?? entry.Versions.FirstOrDefault();
        _images[entry.GameId] = new GameArtImages(
            Picture(version is null ? null : _resolver.ThumbPath(entry.GameId, version.Key)),
            Picture(_resolver.Find(entry.GameId, "logo")),
            Picture(_resolver.Find(entry.GameId, "flyer")),
            Picture(_resolver.Find(entry.GameId, "marquee")),
            Picture(_resolver.Find(entry.GameId, "cover")));
        Changed?.Invoke(entry.GameId);
    }

    private static ImageSource? Picture(string? path)
    {
        if (path is null || !File.Exists(path))
            return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully and releases it, and IgnoreImageCache makes a rewritten
            // file load afresh.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache | BitmapCreateOptions.IgnoreColorProfile;
            bitmap.DecodePixelHeight = ThumbHeight;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            // Freezing lets a bitmap created on the worker be used on the UI thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException
            or ArgumentException or UriFormatException or FileFormatException)
        {
            // Unreadable or undecodable files count as missing.
            return null;
        }
    }

    private void Log(string line)
    {
        // Logging errors are swallowed so they never break the worker.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_log)!);
            File.AppendAllText(_log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // Lets the worker finish what is queued and then leave its loop.
        _work.CompleteAdding();
        _http.Dispose();
    }
}
