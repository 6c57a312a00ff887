/*
 * Turns texture names or paths into Direct3D 11 shader resource views and caches them by resolved
 * full path. Resolve maps a name to a file using the merged search-folder index, remembering
 * misses as well as hits. Get loads the file: DDS is parsed directly, other images go through
 * System.Drawing. When FrameBudgetMs is positive, DDS reads run on background loader threads and
 * Get returns null until the read completes. Epoch rises whenever resolution or cache contents
 * change. Hosts call BeginFrame each frame and Trim between frames to evict unused DDS textures
 * past a byte budget; the class also keeps keyed dynamic textures and 96-pixel thumbnails.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using WelreTo.Core.Gta.Library;
using DxFormat = SharpDX.DXGI.Format;
using DxDevice = SharpDX.Direct3D11.Device;
using DxTexture2D = SharpDX.Direct3D11.Texture2D;
using DxTexDesc = SharpDX.Direct3D11.Texture2DDescription;
using DxSrv = SharpDX.Direct3D11.ShaderResourceView;

namespace WelreTo.Rendering;

/// <summary>
/// Loads .dds (and png/jpg/bmp) textures into shader resource views,
/// cached by path (case-insensitive).
/// </summary>
public sealed class TextureCache : IDisposable
{
    /// <summary>
    /// The empty suffix comes first so a name that already carries its extension matches as
    /// written. Within one folder the earlier suffix wins, because ResolveUncached replaces a
    /// candidate only on a strictly lower folder index.
    /// </summary>
    private static readonly string[] Exts = ["", ".dds", ".png", ".jpg", ".bmp"];
    private readonly DxDevice device;
    /// <summary>
    /// Keyed by resolved full path. A key is present only once a synchronous or asynchronous load
    /// has finished successfully; failures go to failed instead.
    /// </summary>
    private readonly Dictionary<string, DxSrv?> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths whose load threw. Get returns null for them without retrying until Reload removes the
    /// entry.
    /// </summary>
    private readonly HashSet<string> failed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per failed load: the file name, a colon and the exception message. Nothing in this
    /// class clears it.
    /// </summary>
    public readonly List<string> Errors = new();
    /// <summary>
    /// Priority order, earliest first. Callers edit the list directly; Merged detects appends,
    /// removals and a changed first folder.
    /// </summary>
    public readonly List<string> SearchFolders = new();
    /// <summary>
    /// Memo for Resolve keyed by the string exactly as passed, case-insensitively. A null value
    /// records a miss, so repeated lookups of an absent name skip the disk.
    /// </summary>
    private readonly Dictionary<string, string?> resolved = new(StringComparer.OrdinalIgnoreCase);
    // the merged name->path index, folders in priority order (first wins)
    private readonly Dictionary<string, (string Path, int Folder)> merged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lazily built listing per directory, mapping file name to full path. ForgetNames adds to it,
    /// and ClearResolveCache drops it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> dirIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of leading SearchFolders entries already folded into merged.
    /// </summary>
    private int mergedCount;
    /// <summary>
    /// First search folder at the last merge. A different first folder forces a full rebuild.
    /// </summary>
    private string? mergedFirst;
    /// <summary>
    /// Incremented by every change that can alter what Get or Resolve returns.
    /// </summary>
    public int Epoch { get; private set; }
    /// <summary>
    /// Set when the last Get returned null only because the texture was deferred by the budget or
    /// still in flight, as opposed to missing or failed.
    /// </summary>
    public bool LastGetPending { get; private set; }

    /// <summary>
    /// Builds the four 1×1 fallback views. FlatNormal holds 128,128,255, about (0.5, 0.5, 1.0) in
    /// unorm. DefaultSpec holds 26 in every channel, about 0.1.
    /// </summary>
    public TextureCache(DxDevice device)
    {
        this.device = device;
        White = Solid(255, 255, 255, 255);
        Waiting = Solid(118, 112, 104, 255);
        FlatNormal = Solid(128, 128, 255, 255);
        DefaultSpec = Solid(26, 26, 26, 26);
    }

    /// <summary>
    /// Drops every resolution memo, directory listing and merged entry, so the next Resolve lists
    /// the folders again. Loaded views stay cached. Zeroing mergedCount makes Merged rebuild from
    /// the first folder.
    /// </summary>
    public void ClearResolveCache()
    {
        resolved.Clear();
        dirIndex.Clear();
        merged.Clear();
        mergedCount = 0;
        Epoch++;
    }
    /// <summary>
    /// An absent directory yields an empty map. If enumeration throws partway, whatever was
    /// collected so far is still cached for that directory.
    /// </summary>
    private Dictionary<string, string> DirFiles(string dir)
    {
        if (dirIndex.TryGetValue(dir, out var d)) return d;
        d = new(StringComparer.OrdinalIgnoreCase);
        try { if (Directory.Exists(dir)) foreach (var f in Directory.EnumerateFiles(dir)) d[Path.GetFileName(f)] = f; }
        catch { }
        return dirIndex[dir] = d;
    }
    /// <summary>Register new files: they join the directory index and clear remembered misses for their names.</summary>
    public void ForgetNames(IEnumerable<string> files)
    {
        // Registers new files one by one. A directory is updated only if it was already listed;
        // unlisted ones pick the file up when first enumerated.
        foreach (var f in files)
        {
            var dir = Path.GetDirectoryName(f);
            if (dir != null && dirIndex.TryGetValue(dir, out var d)) d[Path.GetFileName(f)] = f;
            // overlay so the new file wins by name only if its folder outranks whatever holds the name now
            if (dir != null && mergedCount > 0)
            {
                // Only folders below mergedCount are already part of merged. Later folders get the
                // file when Merged reaches them.
                int idx = SearchFolders.FindIndex(x => string.Equals(x, dir, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0 && idx < mergedCount)
                {
                    // For example, if folder 2 holds the name and the new file sits in folder 0,
                    // the entry is replaced. A new file in folder 3 leaves it alone.
                    if (!merged.TryGetValue(Path.GetFileName(f), out var m) || m.Folder > idx)
                        merged[Path.GetFileName(f)] = (f, idx);
                }
            }
            // Both the bare key "rock" and "rock.dds" may have been memoized as misses. Only null
            // entries are removed, so hits keep their path.
            var key = Path.GetFileNameWithoutExtension(f);
            if (resolved.TryGetValue(key, out var r) && r == null) { resolved.Remove(key); Epoch++; }
            if (resolved.TryGetValue(Path.GetFileName(f), out r) && r == null) { resolved.Remove(Path.GetFileName(f)); Epoch++; }
        }
    }
    /// <summary>
    /// Removes only null (miss) entries and keeps hits. Bare names are still matched against the
    /// cached listings, so a file dropped into a search folder is found only after ForgetNames or
    /// ClearResolveCache.
    /// </summary>
    public void ForgetMissing()
    {
        // forget remembered misses so the next resolve re-checks disk
        foreach (var k in resolved.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) resolved.Remove(k);
        Epoch++;
    }
    /// <summary>
    /// Null or whitespace returns null without memoizing. Time spent in uncached resolution is
    /// added to LoadMs, which Get charges against the frame budget.
    /// </summary>
    public string? Resolve(string? nameOrPath)
    {
        if (string.IsNullOrWhiteSpace(nameOrPath)) return null;
        if (resolved.TryGetValue(nameOrPath, out var hit)) return hit;
        loadSw.Restart();
        var r = ResolveUncached(nameOrPath);
        LoadMs += loadSw.Elapsed.TotalMilliseconds;
        resolved[nameOrPath] = r;
        return r;
    }
    /// <summary>
    /// Tries three ways in order. First, an existing or pending file at the given path, relative to
    /// the current directory, returns its full path. Second, a bare name with no slash, backslash
    /// or colon goes through the merged index. Otherwise the relative path is tried under each
    /// folder with each suffix.
    /// </summary>
    private string? ResolveUncached(string nameOrPath)
    {
        if (File.Exists(nameOrPath) || WelreTo.Core.IO.PendingFiles.IsPending(nameOrPath)) return Path.GetFullPath(nameOrPath);
        if (nameOrPath.IndexOfAny(['/', '\\', ':']) < 0)
        {
            // bare name: resolve through the merged index
            var idx = Merged();
            string? best = null;
            int bestF = int.MaxValue;
            foreach (var ext in Exts)
                if (idx.TryGetValue(nameOrPath + ext, out var m) && m.Folder < bestF) { best = m.Path; bestF = m.Folder; }
            return best;
        }
        // For example, "props/rock" tries folder0/props/rock, then folder0/props/rock.dds, and so
        // on, before any path under folder 1. The first file that exists wins.
        foreach (var folder in SearchFolders)
            foreach (var ext in new[] { "", ".dds", ".png", ".jpg", ".bmp" })
            {
                var p = Path.Combine(folder, nameOrPath + ext);
                if (File.Exists(p)) return p;
            }
        return null;
    }
    /// <summary>
    /// Bring SearchFolders into the merged index; folders appended since the last call join it.
    /// Full rebuild when folders were removed or the first folder changed.
    /// </summary>
    private Dictionary<string, (string Path, int Folder)> Merged()
    {
        // Fewer folders than were merged, or a different first folder, invalidates folder indices
        // already stored in merged, so the index is rebuilt from scratch.
        if (mergedCount > SearchFolders.Count || (mergedCount > 0 && !string.Equals(mergedFirst, SearchFolders[0], StringComparison.OrdinalIgnoreCase)))
        { merged.Clear(); mergedCount = 0; }
        // Incremental pass: with mergedCount at 2 and three folders, only SearchFolders[2] is
        // enumerated.
        for (; mergedCount < SearchFolders.Count; mergedCount++)
            // duplicate names across folders: the earlier (higher-priority) folder keeps the name
            foreach (var kv in DirFiles(SearchFolders[mergedCount]))
                merged.TryAdd(kv.Key, (kv.Value, mergedCount));
        mergedFirst = SearchFolders.Count > 0 ? SearchFolders[0] : null;
        return merged;
    }
    // keyed dynamic entries, re-uploaded in place
    private sealed class Dyn { public SharpDX.Direct3D11.Texture2D Tex = null!; public SharpDX.Direct3D11.ShaderResourceView Srv = null!; public int W, H; }
    private readonly Dictionary<string, Dyn> dynamic = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Create or update a keyed dynamic texture; rect limits the upload to a changed region.</summary>
    public void SetDynamic(string path, WelreTo.Core.Gta.Export.RgbaImage img, (int x, int y, int x2, int y2)? rect = null)
    {
        // Empty keys and null images are ignored.
        if (string.IsNullOrEmpty(path) || img == null) return;
        // Recreates the texture on first use or when the image size differs. The old view and
        // texture are disposed first.
        if (!dynamic.TryGetValue(path, out var d) || d.W != img.Width || d.H != img.Height)
        {
            d?.Srv.Dispose(); d?.Tex.Dispose();
            // Full mip chain length. A 1000×600 image gives floor(log2 1000) = 9, so 10 levels
            // down to 1×1.
            int mips = 1 + (int)Math.Floor(Math.Log2(Math.Max(img.Width, img.Height)));
            d = new Dyn { W = img.Width, H = img.Height };
            // RenderTarget and GenerateMipMaps are both needed for GenerateMips to fill the lower
            // levels on the GPU.
            d.Tex = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = img.Width, Height = img.Height, MipLevels = mips, ArraySize = 1,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm, SampleDescription = new(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource | SharpDX.Direct3D11.BindFlags.RenderTarget,
                OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.GenerateMipMaps,
            });
            d.Srv = new SharpDX.Direct3D11.ShaderResourceView(device, d.Tex);
            dynamic[path] = d; Epoch++;
            // A region upload would leave the rest of a new texture undefined, so the whole image
            // is sent once.
            rect = null; // fresh texture: takes a one-time whole-image (+mip) upload
        }
        // The pixel array is pinned so its address stays fixed while UpdateSubresource copies from
        // it. Pixels are read as 4 bytes per pixel in RGBA order.
        var h = GCHandle.Alloc(img.Pixels, GCHandleType.Pinned);
        try
        {
            int rowPitch = img.Width * 4;
            if (rect is (int rx, int ry, int rx2, int ry2)) // partial: just the changed rect
            {
                // Clamps the rectangle into the image with corners kept in order. For example,
                // (-5, 10, 2000, 20) on 512×512 becomes (0, 10, 511, 20).
                int cx = Math.Clamp(rx, 0, img.Width - 1), cy = Math.Clamp(ry, 0, img.Height - 1);
                int cx2 = Math.Clamp(rx2, cx, img.Width - 1), cy2 = Math.Clamp(ry2, cy, img.Height - 1);
                // The source pointer is moved to the first changed pixel while the row pitch stays
                // the full image width. The region's right and bottom bounds are exclusive, hence
                // the +1.
                device.ImmediateContext.UpdateSubresource(new SharpDX.DataBox(h.AddrOfPinnedObject() + (cy * img.Width + cx) * 4,
                        rowPitch, 0), d.Tex, 0,
                    new SharpDX.Direct3D11.ResourceRegion(cx, cy, 0, cx2 + 1, cy2 + 1, 1));
            }
            else // whole image + mip chain
                device.ImmediateContext.UpdateSubresource(new SharpDX.DataBox(h.AddrOfPinnedObject(), rowPitch, 0), d.Tex, 0);
        }
        finally { h.Free(); }
        // Rebuilds the whole mip chain from level 0 after either kind of upload.
        device.ImmediateContext.GenerateMips(d.Srv);
    }
    public void RemoveDynamic(string path)
    {
        // Null keys are ignored. Epoch rises only when an entry existed.
        if (path != null && dynamic.Remove(path, out var d)) { d.Srv.Dispose(); d.Tex.Dispose(); Epoch++; }
    }
    /// <summary>
    /// 96×96 preview views keyed by source path, loaded on demand by Thumb and released by
    /// ForgetThumbs.
    /// </summary>
    private readonly Dictionary<string, SharpDX.Direct3D11.ShaderResourceView> thumbs =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths whose thumbnail load threw. Thumb skips them until ForgetThumbs clears them.
    /// </summary>
    private readonly HashSet<string> thumbFailed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Reset the per-frame budget of fresh thumbnail loads.</summary>
    public void BeginFrameThumbs() => thumbLoadsThisFrame = 0;
    public SharpDX.Direct3D11.ShaderResourceView? Thumb(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (thumbs.TryGetValue(path, out var v)) return v;
        // Cached thumbnails return without limit. Between BeginFrameThumbs calls at most 6 new
        // loads are attempted, and later requests get null so the caller can retry on a following
        // frame.
        if (thumbFailed.Contains(path) || thumbLoadsThisFrame >= 6) return null;
        thumbLoadsThisFrame++;
        try
        {
            v = LoadThumb(path);
            thumbs[path] = v;
            return v;
        }
        catch { thumbFailed.Add(path); return null; }
    }
    /// <summary>Dimensions, mip count and format of a loaded texture.</summary>
    public string Describe(string? nameOrPath)
    {
        // Resolving may memoize the name as a side effect. A name that resolves but has not
        // finished loading reports "(not loaded)".
        var path = Resolve(nameOrPath);
        if (path is null) return "(not found)";
        if (!cache.TryGetValue(path, out var view) || view is null) return "(not loaded)";
        // Resource and QueryInterface each hand back a COM reference, which the using declarations
        // release.
        using var res = view.Resource;
        using var tex = res.QueryInterface<DxTexture2D>();
        var d = tex.Description;
        return $"{d.Width}x{d.Height} {d.MipLevels} mips {d.Format}";
    }
    /// <summary>True once the texture is in the cache.</summary>
    public bool IsLoaded(string? nameOrPath)
    {
        // False while an asynchronous read is still in flight or after a failed load, since
        // neither puts the path in cache.
        var path = Resolve(nameOrPath);
        return path is not null && cache.ContainsKey(path);
    }
    /// <summary>Drop cached SRVs by texture name/path.</summary>
    public void Unload(IEnumerable<string> namesOrPaths)
    {
        // Epoch is bumped once at the end, and only if at least one view was removed. Entries in
        // failed and in-flight reads are left untouched.
        bool any = false;
        foreach (var n in namesOrPaths)
        {
            var path = Resolve(n);
            if (path is null || !cache.Remove(path, out var view)) continue;
            view?.Dispose();
            Untrack(path);
            any = true;
        }
        if (any) Epoch++;
    }
    public void ForgetThumbs(IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            // Clearing thumbFailed too lets a replaced file get a fresh load attempt.
            if (thumbs.Remove(p, out var v)) v?.Dispose();
            thumbFailed.Remove(p);
        }
    }
    private SharpDX.Direct3D11.ShaderResourceView LoadThumb(string path)
    {
        Bitmap src;
        // DDS is decoded to RGBA by TextureReader; other formats open directly as a Bitmap, and a
        // load failure throws into Thumb's catch.
        if (path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
        {
            // reuse the DDS->RGBA reader
            var img = TextureReader.Load(path, 256) ?? throw new InvalidDataException("dds");
            src = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
            var bd = src.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var bgra = new byte[img.Pixels.Length];
            // Swaps red and blue. Format32bppArgb stores each pixel in memory as B, G, R, A.
            for (int i = 0; i < bgra.Length; i += 4) { bgra[i] = img.Pixels[i + 2]; bgra[i + 1] = img.Pixels[i + 1]; bgra[i + 2] = img.Pixels[i]; bgra[i + 3] = img.Pixels[i + 3]; }
            System.Runtime.InteropServices.Marshal.Copy(bgra, 0, bd.Scan0, bgra.Length);
            src.UnlockBits(bd);
        }
        else src = new Bitmap(path);
        using (src)
        {
            // The image is stretched to a 96×96 square whatever its aspect ratio. The checker uses
            // 12-pixel cells, giving 8×8 squares.
            const int S = 96;
            using var small = new Bitmap(S, S, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(small))
            {
                // checker behind so transparent images stay visible
                for (int y = 0; y < S; y += 12)
                    for (int x = 0; x < S; x += 12)
                        g.FillRectangle((x + y) / 12 % 2 == 0 ? Brushes.DimGray : Brushes.Gray, x, y, 12, 12);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.DrawImage(src, 0, 0, S, S);
            }
            // The locked GDI+ bits are already in B, G, R, A order, matching B8G8R8A8_UNorm, and
            // initialize an immutable single-level texture.
            var bd = small.LockBits(new Rectangle(0, 0, S, S), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                using var tex = new DxTexture2D(device, new DxTexDesc
                {
                    Width = S, Height = S, MipLevels = 1, ArraySize = 1,
                    Format = DxFormat.B8G8R8A8_UNorm,
                    SampleDescription = new(1, 0), Usage = SharpDX.Direct3D11.ResourceUsage.Immutable,
                    BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource,
                }, new[] { new SharpDX.DataRectangle(bd.Scan0, bd.Stride) });
                // The view holds its own reference to the texture, so disposing tex at the end of
                // the scope leaves the view usable.
                return new SharpDX.Direct3D11.ShaderResourceView(device, tex);
            }
            finally { small.UnlockBits(bd); }
        }
    }
// --- asynchronous loading pool ---
    /// <summary>Textures still pending at the last BeginFrame.</summary>
    public int Pending { get; private set; }
    /// <summary>
    /// In-flight asynchronous reads by resolved path. Only Get and Reload touch it, from the
    /// calling thread.
    /// </summary>
    private readonly Dictionary<string, Task<DxSrv>> reads = new();
    /// <summary>
    /// Last in, first out, so the most recently requested textures are read first.
    /// </summary>
    private readonly ConcurrentStack<(string Path, TaskCompletionSource<DxSrv> Done)> loadStack = new();
    /// <summary>
    /// Jobs whose file was still pending, retried in arrival order once the stack is empty.
    /// </summary>
    private readonly ConcurrentQueue<(string Path, TaskCompletionSource<DxSrv> Done)> loadLater = new();
    /// <summary>
    /// Counts queued work. Every push or requeue releases one permit.
    /// </summary>
    private readonly SemaphoreSlim loadSignal = new(0);
    private Thread[]? loaders;
    /// <summary>
    /// Volatile so loader threads see the flag set by Dispose.
    /// </summary>
    private volatile bool loadersStop;

    /// <summary>Queue a .dds read. Newest request first.</summary>
    private Task<DxSrv> QueueLoad(string path)
    {
        // Continuations run asynchronously, so a continuation such as Reload's disposal never runs
        // inline on a loader thread.
        var done = new TaskCompletionSource<DxSrv>(TaskCreationOptions.RunContinuationsAsynchronously);
        loadStack.Push((path, done));
        loadSignal.Release();
        if (loaders == null)
        {
            // a third of the cores, between 2 and 4 workers
            loaders = new Thread[Math.Clamp(Environment.ProcessorCount / 3, 2, 4)];
            for (int i = 0; i < loaders.Length; i++)
            {
                loaders[i] = new(LoaderLoop) { IsBackground = true, Name = "textures", Priority = ThreadPriority.BelowNormal };
                loaders[i].Start();
            }
        }
        return done.Task;
    }
    private void LoaderLoop()
    {
        while (!loadersStop)
        {
            // The 200 ms timeout makes each worker recheck loadersStop even when no work arrives.
            loadSignal.Wait(200);
            if (loadersStop) break;
            // A worker may also wake on a timeout; finding both queues empty it just loops.
            if (!loadStack.TryPop(out var job) && !loadLater.TryDequeue(out job)) continue;
            if (WelreTo.Core.IO.PendingFiles.IsPending(job.Path))
            {
                // The job goes to the back of the deferred queue with a fresh permit so a worker
                // looks at it again.
                loadLater.Enqueue(job); loadSignal.Release();
                if (loadStack.IsEmpty) Thread.Sleep(3); // nothing but deferred jobs: don't spin hot
                continue;
            }
            // The read result or its exception completes the task. Get then caches the view or
            // records the failure.
            try { job.Done.TrySetResult(LoadDds(File.ReadAllBytes(job.Path))); }
            catch (Exception ex) { job.Done.TrySetException(ex); }
        }
    }
    /// <summary>
    /// Publishes the previous frame's count of deferred Gets as Pending and restarts the per-frame
    /// load-time tally. Thumbnail budgets reset separately in BeginFrameThumbs.
    /// </summary>
    public void BeginFrame() { frameLoadMs = 0; Pending = pendingNow; pendingNow = 0; }

/// <summary>
/// Shared by Resolve and the synchronous load path in Get. The two are never timed at once, because
/// Get restarts it only after Resolve returns.
/// </summary>
private readonly Stopwatch loadSw = new();
    /// <summary>
    /// Milliseconds spent this frame on resolves and synchronous loads, compared with
    /// FrameBudgetMs.
    /// </summary>
    double frameLoadMs;
    /// <summary>
    /// Zero or less disables the per-frame budget and also the background loading of DDS files.
    /// </summary>
    public double FrameBudgetMs;
    int pendingNow;
    /// <summary>
    /// Arrived counts asynchronous loads that reached the cache. LoadMs accumulates all resolve and
    /// synchronous load time.
    /// </summary>
    public int Arrived; public double LoadMs; int thumbLoadsThisFrame;
    public DxSrv? Get(string? nameOrPath)
    {
        LastGetPending = false;
        // A dynamic texture registered under the same key takes precedence over any file.
        if (nameOrPath != null && dynamic.TryGetValue(nameOrPath, out var dy1)) return dy1.Srv;
        // Only names not yet memoized are held back. For example, with a 4 ms budget and 4.2 ms
        // already spent, a new name returns null and counts as pending, while a memoized one
        // proceeds.
        if (FrameBudgetMs > 0 && frameLoadMs >= FrameBudgetMs && nameOrPath != null
            && !resolved.ContainsKey(nameOrPath))
        {
            // over budget for this frame: leave the texture unresolved so the caller
            // draws a placeholder. already-resolved names stay free.
            pendingNow++; LastGetPending = true; return null;
        }
        double before = LoadMs;
        var path = Resolve(nameOrPath);
        // Resolve reports its cost through LoadMs, so the difference is charged to this frame.
        frameLoadMs += LoadMs - before;
        if (path is null) return null;
        // While a trim mark window is open, each hit refreshes usedAt so the texture survives the
        // coming Trim pass.
        if (cache.TryGetValue(path, out var existing)) { if (trimMarking) usedAt[path] = clock.Elapsed.TotalSeconds; return existing; }
        if (failed.Contains(path)) return null;
        bool isDds = path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase);
        byte[]? bytesD = null;
        if (FrameBudgetMs > 0 & isDds)
        {
            // budgeted .dds loads go to the loader pool: answer with a placeholder
            // until the read has completed
            if (!reads.TryGetValue(path, out var task)) { reads[path] = QueueLoad(path); pendingNow++; LastGetPending = true; return null; }
            if (!task.IsCompleted) { pendingNow++; LastGetPending = true; return null; }
            // A finished task leaves reads whether it succeeded or failed.
            reads.Remove(path);
            // A failed read is remembered in failed, so Get does not queue it again until Reload.
            if (task.IsFaulted) { failed.Add(path); Epoch++; Errors.Add(Path.GetFileName(path) + ": " + task.Exception?.GetBaseException().Message); return null; }
            cache[path] = task.Result; Arrived++; Track(path, task.Result); return task.Result;
        }
        // Synchronous path, taken for non-DDS files or when there is no budget.
        loadSw.Restart();
        try
        {
            // Waits on PendingFiles for the path before reading it.
            WelreTo.Core.IO.PendingFiles.Wait(path);
            DxSrv? view = isDds
                ? LoadDds(bytesD ?? File.ReadAllBytes(path))
                : LoadBitmap(path);
            cache[path] = view;
            Epoch++;
            Track(path, view);
            return view;
        }
        catch (Exception ex)
        {
            // Any failure, decoding included, lands here. The path is remembered in failed so it
            // is not retried every frame.
            failed.Add(path);
            Epoch++;
            Errors.Add(Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
        finally { var e = loadSw.Elapsed.TotalMilliseconds; frameLoadMs += e; LoadMs += e; }
    }

    // --- budgeted residency ---
    // once the cache passes a byte budget, Trim (called between frames by hosts) drops
    // .dds entries that were not drawn during a 5s mark window.
    public long GpuBytes { get; private set; }
    /// <summary>
    /// Number of views evicted by Trim.
    /// </summary>
    public int Trimmed { get; private set; }
    /// <summary>
    /// Monotonic time source for usedAt, trimMarkAt and trimLast, in seconds.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    // the first over-budget call starts a mark window; the drop waits until it has aged 5s
    bool trimMarking;
    /// <summary>
    /// Start time of the open mark window. Entries with usedAt earlier than this are candidates for
    /// eviction.
    /// </summary>
    double trimMarkAt;
    /// <summary>
    /// Starts far in the past so the 20-second spacing does not hold back the first pass.
    /// </summary>
    double trimLast = -100;
    // per-path accounting, populated as textures load. GpuBytes only changes on
    // Track/Untrack
    readonly Dictionary<string, long> sizes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last load or mark-window hit per path. Only paths in sizes have entries.
    /// </summary>
    readonly Dictionary<string, double> usedAt = new(StringComparer.OrdinalIgnoreCase); // seconds on clock
    void Track(string path, DxSrv srv)
    {
        // Estimates GPU bytes from the description. For example, 1024×1024 R8G8B8A8 at 32 bits is
        // 4,194,304 bytes; with mips, ×4/3 gives 5,592,405.
        long bytes = 0;
        try
        {
            using var res = srv.Resource;
            using var tex = res.QueryInterfaceOrNull<DxTexture2D>();
            if (tex != null)
            {
                var d = tex.Description;
                long bpp = SharpDX.DXGI.FormatHelper.SizeOfInBits(d.Format);
                bytes = (long)d.Width * d.Height * bpp / 8 * d.ArraySize;
                if (d.MipLevels != 1) bytes = bytes * 4 / 3; // ~full chain
            }
        }
        catch { }
        // Removes any earlier entry first so reloading the same path does not count its size
        // twice.
        Untrack(path);
        sizes[path] = bytes; GpuBytes += bytes;
        usedAt[path] = clock.Elapsed.TotalSeconds;
    }
    void Untrack(string path)
    {
        if (sizes.Remove(path, out var old)) GpuBytes -= old;
        usedAt.Remove(path);
    }

    /// <summary>Drop .dds entries not drawn for 5s once past the byte budget. The first
    /// over-budget call starts a mark window; the first call 5s later drops what went
    /// unused in it. Passes are at least 20s apart.</summary>
    public void Trim(long budget)
    {
        // Runs as a two-step state machine. For example, over budget at t = 100 opens a window,
        // and calls before 105 return. A call at 105.5 evicts DDS entries whose usedAt is before
        // 100, and the next window can open at 125.5 at the earliest.
        double now = clock.Elapsed.TotalSeconds;
        if (!trimMarking)
        {
            // Under budget, or within 20 s of the last pass, nothing happens.
            if (GpuBytes <= budget || now - trimLast < 20) return;
            trimMarking = true; trimMarkAt = now;
            // Get refreshes usedAt only while trimMarking is set.
            Epoch++; // mark window: Get refreshes usedAt for textures still drawing
            return;
        }
        if (now - trimMarkAt < 5) return;
        trimMarking = false; trimLast = now;
        List<string>? dead = null;
        // Only .dds entries are eligible. Evicted paths leave cache, so the next Get loads them
        // again from disk.
        foreach (var (path, last) in usedAt)
            if (last < trimMarkAt && path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
                (dead ??= new()).Add(path);
        if (dead == null) return;
        foreach (var path in dead)
        {
            if (cache.Remove(path, out var view)) { view?.Dispose(); Trimmed++; }
            Untrack(path);
        }
        Epoch++;
    }

    public void Reload(string nameOrPath)
    {
        // Clears only the memo; directory listings and the merged index stay, so bare names still
        // resolve against cached listings.
        resolved.Clear(); // files may have been added since names were resolved
        Epoch++;
        var path = Resolve(nameOrPath);
        if (path is null) return;
        if (cache.Remove(path, out var view)) { view.Dispose(); Untrack(path); }
        // Clearing failed lets the next Get try this path again.
        failed.Remove(path);
        // Dropping the in-flight read makes the next Get queue a fresh one, so a stale result
        // never reaches the cache.
        if (reads.Remove(path, out var task))
            // the orphaned read's view is disposed once it completes
            task.ContinueWith(x => { if (x.IsCompletedSuccessfully) x.Result.Dispose(); });
    }

    private DxSrv LoadBitmap(string path)
    {
        using var bmp = new Bitmap(path);
        int w = bmp.Width, h = bmp.Height;
        // Locking as Format32bppArgb converts any source pixel format to B, G, R, A in memory,
        // matching B8G8R8A8_UNorm.
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // full mip chain, lower levels generated on the GPU
            int mips = 1 + (int)Math.Floor(Math.Log2(Math.Max(w, h)));
            var tex = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = w, Height = h, MipLevels = mips, ArraySize = 1,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource | SharpDX.Direct3D11.BindFlags.RenderTarget,
                OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.GenerateMipMaps,
            });
            // Only level 0 is uploaded. GenerateMips fills the rest, which needs the RenderTarget
            // and GenerateMipMaps settings above.
            device.ImmediateContext.UpdateSubresource(new SharpDX.DataBox(data.Scan0, data.Stride, 0), tex, 0);
            var srv = new SharpDX.Direct3D11.ShaderResourceView(device, tex);
            device.ImmediateContext.GenerateMips(srv);
            // The view keeps the texture alive after this reference is released.
            tex.Dispose();
            return srv;
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>
    /// Packs four ASCII characters with the first in the low byte, matching the little-endian uint
    /// read from the header.
    /// </summary>
    private static uint FourCC(string s) => (uint)(s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24));

    /// <summary>Uncompressed 8/16/24-bit DDS expanded to RGBA.</summary>
    private DxSrv LoadDdsSmall(byte[] bytes, int width, int height, int offset, int bits, bool alphaOnly, bool grey)
    {
        // The size check uses long so a large width × height cannot overflow before the
        // comparison.
        int per = bits / 8, count = width * height;
        if (width <= 0 || height <= 0 || offset + (long)count * per > bytes.Length)
            throw new InvalidDataException("DDS has no pixel data");
        var rgba = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            int p = offset + i * per;
            byte r, g, b, a = 255;
            // Handles 8-bit data as alpha-only (white with alpha) or grey. For 16-bit grey, the
            // first byte fills RGB and the second becomes alpha. Otherwise 16-bit is RGB565: v =
            // 0xF800 expands to r = 31×255/31 = 255, g = 0, b = 0. 24-bit pixels are stored B, G,
            // R.
            if (bits == 8) { if (alphaOnly) { r = g = b = 255; a = bytes[p]; } else r = g = b = bytes[p]; }
            else if (bits == 16) { if (grey) { r = g = b = bytes[p]; a = bytes[p + 1]; } else { int v = bytes[p] | (bytes[p + 1] << 8); r = (byte)(((v >> 11) & 31) * 255 / 31); g = (byte)(((v >> 5) & 63) * 255 / 63); b = (byte)((v & 31) * 255 / 31); } }
            else { b = bytes[p]; g = bytes[p + 1]; r = bytes[p + 2]; }
            rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b; rgba[i * 4 + 3] = a;
        }
        var pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try
        {
            using var tex = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm, SampleDescription = new(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Immutable, BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource,
            }, [new SharpDX.DataBox(pin.AddrOfPinnedObject(), width * 4, rgba.Length)]);
            return new SharpDX.Direct3D11.ShaderResourceView(device, tex);
        }
        finally { pin.Free(); }
    }

    private DxSrv LoadDds(byte[] bytes)
    {
        // Needs at least the 4-byte magic plus the 124-byte header before anything else is read.
        if (bytes.Length < 128 || BitConverter.ToUInt32(bytes, 0) != 0x20534444u)
            throw new InvalidDataException("not a DDS file");
        // Reads fixed header offsets: height 12, width 16, mip count 28, pixel-format flags 80,
        // FourCC 84, RGB bit count 88, red mask 92. A mip count of 0 is treated as 1.
        int height = BitConverter.ToInt32(bytes, 12), width = BitConverter.ToInt32(bytes, 16);
        int mips = Math.Max(1, BitConverter.ToInt32(bytes, 28));
        uint pfFlags = BitConverter.ToUInt32(bytes, 80), fourCC = BitConverter.ToUInt32(bytes, 84);
        uint rgbBits = BitConverter.ToUInt32(bytes, 88), rMask = BitConverter.ToUInt32(bytes, 92);
        int offset = 128;

        DxFormat format;
        int blockBytes = 0;
        int rgbaBytes = 0;
        if ((pfFlags & 0x4) != 0) // DDPF_FOURCC
        {
            if (fourCC == FourCC("DXT1")) { format = DxFormat.BC1_UNorm; blockBytes = 8; }
            else if (fourCC == FourCC("DXT3")) { format = DxFormat.BC2_UNorm; blockBytes = 16; }
            else if (fourCC == FourCC("DXT5")) { format = DxFormat.BC3_UNorm; blockBytes = 16; }
            else if (fourCC == FourCC("ATI1") || fourCC == FourCC("BC4U")) { format = DxFormat.BC4_UNorm; blockBytes = 8; }
            else if (fourCC == FourCC("ATI2") || fourCC == FourCC("BC5U")) { format = DxFormat.BC5_UNorm; blockBytes = 16; }
            else if (fourCC == FourCC("DX10"))
            {
                // The extended header begins right after the standard one with the DXGI format.
                // Its 20 bytes move pixel data to offset 148.
                var dx = (DxFormat)BitConverter.ToInt32(bytes, 128);
                offset = 148;
                format = dx;
                // BC1 and BC4 use 8-byte blocks; the other listed BC formats use 16-byte blocks
                // covering 4×4 pixels.
                if (dx is DxFormat.BC1_UNorm or DxFormat.BC1_UNorm_SRgb or DxFormat.BC4_UNorm) blockBytes = 8;
                else if (dx is DxFormat.BC2_UNorm or DxFormat.BC3_UNorm or DxFormat.BC3_UNorm_SRgb or DxFormat.BC5_UNorm or DxFormat.BC7_UNorm or DxFormat.BC7_UNorm_SRgb) blockBytes = 16;
                else if (dx is DxFormat.R8G8B8A8_UNorm or DxFormat.B8G8R8A8_UNorm) rgbaBytes = 4;
                else if (dx == DxFormat.R8_UNorm) return LoadDdsSmall(bytes, width, height, offset, 8, false, true);
                else if (dx == DxFormat.A8_UNorm) return LoadDdsSmall(bytes, width, height, offset, 8, true, false);
                else if (dx == DxFormat.R8G8_UNorm) return LoadDdsSmall(bytes, width, height, offset, 16, false, true);
                else throw new NotSupportedException($"DDS DXGI format {dx}");
            }
            else throw new NotSupportedException($"DDS fourCC {System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fourCC))}");
        }
        else if (rgbBits == 32) // uncompressed RGB(A)
        {
            // A red mask in bits 16–23 means bytes are stored B, G, R, A; any other mask is taken
            // as R, G, B, A.
            format = rMask == 0x00FF0000u ? DxFormat.B8G8R8A8_UNorm : DxFormat.R8G8B8A8_UNorm;
            rgbaBytes = 4;
            // no alpha-pixels flag: the fourth channel is unused
            if ((pfFlags & 0x1) == 0 && format == DxFormat.B8G8R8A8_UNorm)
                format = DxFormat.B8G8R8X8_UNorm;
        }
        else if (rgbBits is 8 or 16 or 24)
            return LoadDdsSmall(bytes, width, height, offset, (int)rgbBits,
                (pfFlags & 0x2) != 0 && (pfFlags & (0x20000 | 0x40)) == 0, (pfFlags & 0x20000) != 0); // alpha-only / luminance
        else throw new NotSupportedException($"DDS with {rgbBits}-bit uncompressed pixels");
        // 16-byte block formats whose data only fills half that size hold 8-byte blocks:
        // read BC3 as BC1 and BC5 as BC4
        if (blockBytes == 16 && format is DxFormat.BC5_UNorm or DxFormat.BC3_UNorm)
        {
            // Checks level 0 only. For a 256×256 BC3, full size is 64×64 blocks × 16 = 65,536
            // bytes. A file holding only 32,768 bytes after the header is read as BC1.
            long dxtBlocks = (long)Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * 16;
            if (dxtBlocks + offset > bytes.Length && offset + dxtBlocks / 2 <= bytes.Length)
            { blockBytes = 8; format = format == DxFormat.BC5_UNorm ? DxFormat.BC4_UNorm : DxFormat.BC1_UNorm; }
        }

        var sdata = new List<SharpDX.DataBox>();
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            int w = width, h = height;
            // Stops at the first level that does not fit, so a truncated file gets fewer mips. For
            // 256×256 DXT1, level 0 is 32,768 bytes, level 1 is 8,192, and every level of 4×4 or
            // smaller is one 8-byte block.
            for (int m = 0; m < mips; m++)
            {
                int rowBytes, slice;
                if (blockBytes > 0)
                {
                    rowBytes = Math.Max(1, (w + 3) / 4) * blockBytes;
                    slice = rowBytes * Math.Max(1, (h + 3) / 4);
                }
                else
                {
                    rowBytes = w * rgbaBytes;
                    slice = rowBytes * h;
                }
                if (offset + slice > bytes.Length) break;
                sdata.Add(new SharpDX.DataBox(pin.AddrOfPinnedObject() + offset, rowBytes, slice));
                offset += slice;
                // Each level halves with a floor of 1, so 5×3 goes to 2×1 and then 1×1.
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            // A file whose first level does not fit is rejected rather than creating an empty
            // texture.
            if (sdata.Count == 0) throw new InvalidDataException("DDS has no pixel data");

            // MipLevels comes from the levels that actually fit, not the header's count.
            using var tex = new SharpDX.Direct3D11.Texture2D(device, new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = width, Height = height, MipLevels = sdata.Count, ArraySize = 1, Format = format,
                SampleDescription = new(1, 0), Usage = SharpDX.Direct3D11.ResourceUsage.Immutable,
                BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource,
            }, sdata.ToArray());
            return new SharpDX.Direct3D11.ShaderResourceView(device, tex);
        }
        finally { pin.Free(); }
    }

    public void Dispose()
    {
        // Loader threads leave their loop within about 200 ms of seeing the flag.
        loadersStop = true;
        foreach (var srv in cache.Values) srv?.Dispose();
        cache.Clear();
        White.Dispose(); Waiting.Dispose(); FlatNormal.Dispose(); DefaultSpec.Dispose();
    }

    /// <summary>Neutral fallbacks: white, loading grey, flat normal, dark spec.</summary>
    public SharpDX.Direct3D11.ShaderResourceView White { get; }
    public SharpDX.Direct3D11.ShaderResourceView Waiting { get; }
    public SharpDX.Direct3D11.ShaderResourceView FlatNormal { get; }
    public SharpDX.Direct3D11.ShaderResourceView DefaultSpec { get; }

    private SharpDX.Direct3D11.ShaderResourceView Solid(byte r, byte g, byte b, byte a)
    {
        // One pinned RGBA pixel becomes an immutable 1×1 texture with a 4-byte row pitch.
        var h = GCHandle.Alloc(new byte[] { r, g, b, a }, GCHandleType.Pinned);
        try
        {
            using var tex = new DxTexture2D(device, new DxTexDesc
            {
                Width = 1, Height = 1, MipLevels = 1, ArraySize = 1, Format = DxFormat.R8G8B8A8_UNorm,
                SampleDescription = new(1, 0), Usage = SharpDX.Direct3D11.ResourceUsage.Immutable,
                BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource,
            }, [new SharpDX.DataRectangle(h.AddrOfPinnedObject(), 4)]);
            return new SharpDX.Direct3D11.ShaderResourceView(device, tex);
        }
        finally { h.Free(); }
    }
}
