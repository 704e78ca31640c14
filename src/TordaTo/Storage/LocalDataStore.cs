/*
 * Keeps the app's files on local disk under the user's local application data folder: a JSON state
 * blob, plus media files split into a "comms" area and a "vault" area. Files come in by import, by
 * whole byte arrays, or chunk by chunk. Comms chunks are written straight into a ".part" file and
 * moved to the final name once every index has arrived. Vault chunks are held in memory and
 * written out in one pass. Concurrent dictionaries map sanitized ids to paths and to in-progress
 * assemblies, and each comms assembly serializes its own work on a per-assembly lock. A small
 * big-endian binary frame format carries comms chunks with sender metadata; callers receive it as
 * base64 strings.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace TordaTo.Storage;

public sealed class LocalDataStore
{
    /// <summary>
    /// Default chunk size for comms transfers, used when a caller passes a chunk size of zero or
    /// less. For example, a 40000-byte file gives (40000 + 16383) / 16384 = 3 chunks.
    /// </summary>
    public const int CommsChunkSize = 16 * 1024;
    public const int VaultChunkSize = 16 * 1024;

    public string RootDir { get; }
    private readonly string _statePath;
    private readonly object _stateLock = new();
    /// <summary>
    /// Comms transfers that are still arriving, keyed by sanitized id. An entry is removed once its
    /// file reaches its final path or is deleted.
    /// </summary>
    private readonly ConcurrentDictionary<string, IncomingCommsAssembly> _incomingComms = new();
    /// <summary>
    /// Cache from sanitized comms id to its final file path. It is filled at startup by
    /// IndexExistingFiles and again when a lookup falls back to a directory search.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _commsFilePaths = new();
    /// <summary>
    /// Vault id to path cache. Nothing fills it at startup, so vault lookups that miss it fall back
    /// to a directory search on "id.*".
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _vaultFilePaths = new();
    /// <summary>
    /// Vault uploads in progress: id to (chunk index to payload). Every payload stays in memory
    /// until the file is assembled.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<int, byte[]>> _incomingVault = new();

    public string MediaRootDir { get; }
    public string CommsFilesDir { get; }
    public string VaultFilesDir { get; }

    public LocalDataStore()
    {
        RootDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TordaTo");
        MediaRootDir = Path.Combine(RootDir, "media");
        CommsFilesDir = Path.Combine(MediaRootDir, "comms");
        VaultFilesDir = Path.Combine(MediaRootDir, "vault");
        _statePath = Path.Combine(RootDir, "state.json");
        // The folders are created before indexing so that the directory listings that follow have
        // something to read. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(RootDir);
        Directory.CreateDirectory(CommsFilesDir);
        Directory.CreateDirectory(VaultFilesDir);
        IndexExistingFiles();
    }

    /// <summary>
    /// Rebuilds the comms id-to-path cache from the file names left on disk by earlier runs. An id
    /// is the file name without its last extension. Unfinished ".part" files are skipped so that a
    /// half-received transfer is never taken as complete.
    /// </summary>
    private void IndexExistingFiles()
    {
        try
        {
            if (Directory.Exists(CommsFilesDir))
            {
                foreach (var f in Directory.GetFiles(CommsFilesDir, "*", SearchOption.TopDirectoryOnly))
                {
                    if (f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var id = Path.GetFileNameWithoutExtension(f);
                    if (!string.IsNullOrWhiteSpace(id))
                        _commsFilePaths[id] = f;
                }
            }
        }
        catch
        {
            // non-fatal
        }
    }

    /// <summary>
    /// Returns "{}" when the state file is missing or cannot be read, so callers always get a JSON
    /// object to parse.
    /// </summary>
    public string LoadStateJson()
    {
        lock (_stateLock)
        {
            if (!File.Exists(_statePath))
                return "{}";
            try { return File.ReadAllText(_statePath, Encoding.UTF8); }
            catch { return "{}"; }
        }
    }

    /// <summary>
    /// Shares _stateLock with LoadStateJson, so a read never overlaps a write made through this
    /// class.
    /// </summary>
    public void SaveStateJson(string json)
    {
        lock (_stateLock)
        {
            // Writes to a sibling temp file first and then renames it over the target, so
            // state.json is either the old content or the new content, never a half-written file.
            // The file is written as UTF-8 without a byte-order mark.
            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, _statePath, overwrite: true);
        }
    }

    /// <summary>
    /// Picks a lowercase extension for a stored file. The name's own extension is kept if it is at
    /// most 10 characters, dot included, and holds only letters, digits and dots. For example,
    /// "Photo.JPG" gives ".jpg", while ".x-y" is rejected and the MIME type decides instead.
    /// </summary>
    public static string SanitizeExt(string fileName, string mimeType)
    {
        var ext = Path.GetExtension(fileName);
        if (!string.IsNullOrWhiteSpace(ext) && ext.Length <= 10 && ext.All(c => char.IsLetterOrDigit(c) || c == '.'))
            return ext.ToLowerInvariant();

        // Unknown or empty MIME types map to ".bin".
        return mimeType.ToLowerInvariant() switch
        {
            "image/jpeg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            "audio/mp4" or "audio/m4a" => ".m4a",
            "audio/wav" or "audio/x-wav" => ".wav",
            "audio/webm" => ".webm",
            "audio/ogg" => ".ogg",
            "audio/mpeg" => ".mp3",
            "video/mp4" => ".mp4",
            "video/webm" => ".webm",
            "application/pdf" => ".pdf",
            "application/zip" => ".zip",
            _ => ".bin"
        };
    }

    /// <summary>
    /// Copies a file into the comms area under a new GUID name. The MIME type is guessed from the
    /// source extension. The chunk count is derived from the copied size.
    /// </summary>
    public (string fileId, string fileName, string mimeType, long size, string relativeUrl, int totalChunks) ImportCommsFileFromDisk(string sourcePath)
    {
        var fileId = Guid.NewGuid().ToString();
        var name = Path.GetFileName(sourcePath);
        var mime = GuessMimeType(name);
        var ext = SanitizeExt(name, mime);
        var dest = fileId + ext;
        var destPath = Path.Combine(CommsFilesDir, dest);
        File.Copy(sourcePath, destPath, overwrite: true);
        var size = new FileInfo(destPath).Length;
        _commsFilePaths[fileId] = destPath;
        // Ceiling division with a minimum of one, so an empty file still counts as one chunk: size
        // 0 gives (0 + 16383) / 16384 = 0, which is raised to 1.
        var totalChunks = Math.Max(1, (int)((size + CommsChunkSize - 1) / CommsChunkSize));
        var rel = "https://briredex.localfiles/comms/" + dest;
        return (fileId, name, mime, size, rel, totalChunks);
    }

    /// <summary>
    /// Same as ImportCommsFileFromDisk, but for bytes already in memory. The caller's name and MIME
    /// type are returned unchanged.
    /// </summary>
    public (string fileId, string fileName, string mimeType, long size, string relativeUrl, int totalChunks) SaveCommsBytes(byte[] data, string fileName, string mimeType)
    {
        var fileId = Guid.NewGuid().ToString();
        var ext = SanitizeExt(fileName, mimeType);
        var dest = fileId + ext;
        var destPath = Path.Combine(CommsFilesDir, dest);
        File.WriteAllBytes(destPath, data);
        _commsFilePaths[fileId] = destPath;
        var totalChunks = Math.Max(1, (int)((data.LongLength + CommsChunkSize - 1) / CommsChunkSize));
        return (fileId, fileName, mimeType, data.LongLength, "https://briredex.localfiles/comms/" + dest, totalChunks);
    }

    /// <summary>
    /// Register an expected incoming file assembly. Returns (completed, completedUrl, progress,
    /// received, total), where received counts the chunks that have arrived so far.
    /// </summary>
    public (bool completed, string? completedUrl, double progress, int received, int total) RegisterExpectedCommsFile(
        string fileId, string fileName, string mimeType, int totalChunks, int chunkSize, long expectedSize = 0)
    {
        // Called when the metadata for an incoming file is known. Chunks may already have arrived
        // before it, or the file may already be complete.
        var safeId = SanitizeId(fileId);
        var ext = SanitizeExt(fileName, mimeType);
        var finalName = safeId + ext;
        var finalPath = Path.Combine(CommsFilesDir, finalName);
        var relUrl = "https://briredex.localfiles/comms/" + finalName;

        // The file is already complete. This happens when chunks arrived before registration and
        // the name was built from a default ".bin" hint.
        var existingPath = GetCommsFilePath(safeId);
        if (existingPath != null && File.Exists(existingPath))
        {
            // Rename to the correct extension if the receiver originally guessed wrong
            if (!existingPath.Equals(finalPath, StringComparison.OrdinalIgnoreCase) &&
                existingPath.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) &&
                ext != ".bin")
            {
                try
                {
                    if (File.Exists(finalPath)) File.Delete(finalPath);
                    File.Move(existingPath, finalPath);
                    _commsFilePaths[safeId] = finalPath;
                    return (true, relUrl, 1.0, totalChunks, totalChunks);
                }
                catch { /* fall through */ }
            }
            var url = "https://briredex.localfiles/comms/" + Path.GetFileName(existingPath);
            return (true, url, 1.0, totalChunks, totalChunks);
        }

        // On a repeated or late registration, the existing entry keeps its TempPath, so chunks
        // already written to the ".part" file stay in use. Only the final name, URL and any
        // positive sizes are refreshed. Zero or negative values leave the earlier ones in place,
        // which keeps TotalChunks at 1 or more.
        var asm = _incomingComms.AddOrUpdate(safeId,
            _ => new IncomingCommsAssembly(safeId, finalPath + ".part", finalPath, relUrl, Math.Max(1, totalChunks), chunkSize > 0 ? chunkSize : CommsChunkSize, expectedSize),
            (_, existing) =>
            {
                lock (existing.Lock)
                {
                    existing.FinalPath = finalPath;
                    existing.RelativeUrl = relUrl;
                    if (totalChunks > 0) existing.TotalChunks = totalChunks;
                    if (chunkSize > 0) existing.ChunkSize = chunkSize;
                    if (expectedSize > 0) existing.ExpectedSize = expectedSize;
                }
                return existing;
            });

        // Reports the progress so far. TotalChunks is at least 1, so the division cannot be by
        // zero.
        lock (asm.Lock)
        {
            var prog = (double)asm.Received.Count / Math.Max(1, asm.TotalChunks);
            return (false, null, prog, asm.Received.Count, asm.TotalChunks);
        }
    }

    /// <summary>
    /// Writes one received chunk at offset chunkIndex × ChunkSize in the ".part" file. When every
    /// index has arrived, it moves the file to its final path and returns its URL. Progress is
    /// reported as the number of distinct indices received divided by TotalChunks.
    /// </summary>
    public (double progress, string? completedUrl, int received, int total) WriteIncomingCommsChunk(
        string fileId, int chunkIndex, int totalChunks, int chunkSizeHint, byte[] chunkBytes,
        string? fileNameHint = null, string? mimeHint = null)
    {
        var safeId = SanitizeId(fileId);
        var existing = GetCommsFilePath(safeId);
        // A file that is already finished wins, and later or duplicate chunks are ignored.
        if (existing != null && File.Exists(existing))
        {
            var url = "https://briredex.localfiles/comms/" + Path.GetFileName(existing);
            return (1.0, url, Math.Max(1, totalChunks), Math.Max(1, totalChunks));
        }

        var csz = chunkSizeHint > 0 ? chunkSizeHint : CommsChunkSize;
        var tot = Math.Max(1, totalChunks);
        // If a chunk arrives before RegisterExpectedCommsFile, the assembly is created from hints.
        // A missing name hint falls back to "file.bin", so the extension comes from the MIME hint
        // or ends up as ".bin".
        var asm = _incomingComms.GetOrAdd(safeId, _ =>
        {
            var ext = SanitizeExt(fileNameHint ?? "file.bin", mimeHint ?? "application/octet-stream");
            var fn = safeId + ext;
            var fp = Path.Combine(CommsFilesDir, fn);
            return new IncomingCommsAssembly(safeId, fp + ".part", fp, "https://briredex.localfiles/comms/" + fn, tot, csz);
        });
        lock (asm.Lock)
        {
            // Indices outside 0..TotalChunks-1 are ignored without touching the file.
            if (chunkIndex < 0 || chunkIndex >= asm.TotalChunks)
                return ((double)asm.Received.Count / asm.TotalChunks, null, asm.Received.Count, asm.TotalChunks);

            asm.LastChunkUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A duplicate index is not written again. It still falls through to the completion
            // check below, so a resend can retry a final move that failed earlier.
            if (!asm.Received.Contains(chunkIndex))
            {
                try
                {
                    // The stream is opened lazily with OpenOrCreate, so it reopens the existing
                    // ".part" file after an earlier failure closed it. FileShare.Read lets readers
                    // open the file while it is being written.
                    asm.Stream ??= new FileStream(asm.TempPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 1 << 16);
                    // For example, chunk 3 at 16384 bytes per chunk is written at byte 49152.
                    // Out-of-order chunks leave gaps that later chunks fill.
                    asm.Stream.Position = (long)chunkIndex * asm.ChunkSize;
                    if (chunkBytes.Length > 0)
                        asm.Stream.Write(chunkBytes, 0, chunkBytes.Length);
                    asm.Received.Add(chunkIndex);
                }
                catch
                {
                    // On a write error the chunk is not marked received, so it stays in the
                    // missing ranges and can be sent again.
                    asm.CloseStreamQuietly();
                    return ((double)asm.Received.Count / asm.TotalChunks, null, asm.Received.Count, asm.TotalChunks);
                }
            }

            var prog = (double)asm.Received.Count / asm.TotalChunks;
            // All indices are present. Progress stays below 1.0 in the return value until the move
            // succeeds.
            if (asm.Received.Count >= asm.TotalChunks)
            {
                try
                {
                    // Sets the file to the declared size, cutting or padding whatever the chunk
                    // writes left past or short of it.
                    if (asm.ExpectedSize > 0 && asm.Stream != null)
                        asm.Stream.SetLength(asm.ExpectedSize);
                }
                catch { /* ignore */ }
                asm.CloseStreamQuietly();
                // Tries the move up to six times. The sleeps grow by 60 ms per attempt (60, 120, …
                // 360 ms) and run while the assembly lock is held, so other chunks for this id
                // wait.
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    try
                    {
                        if (File.Exists(asm.FinalPath))
                            File.Delete(asm.FinalPath);
                        File.Move(asm.TempPath, asm.FinalPath);
                        _commsFilePaths[safeId] = asm.FinalPath;
                        _incomingComms.TryRemove(safeId, out _);
                        return (1.0, asm.RelativeUrl, asm.TotalChunks, asm.TotalChunks);
                    }
                    catch
                    {
                        // On the last attempt it falls back to copy-then-delete. If that also
                        // fails, the assembly stays in the map with every chunk received.
                        if (attempt == 5)
                        {
                            try
                            {
                                File.Copy(asm.TempPath, asm.FinalPath, overwrite: true);
                                try { File.Delete(asm.TempPath); } catch { }
                                _commsFilePaths[safeId] = asm.FinalPath;
                                _incomingComms.TryRemove(safeId, out _);
                                return (1.0, asm.RelativeUrl, asm.TotalChunks, asm.TotalChunks);
                            }
                            catch { }
                        }
                        Thread.Sleep(60 * (attempt + 1));
                    }
                }

                // Every move and copy attempt failed. The caller gets progress without a URL.
                return (prog, null, asm.Received.Count, asm.TotalChunks);
            }

            return (prog, null, asm.Received.Count, asm.TotalChunks);
        }
    }

    /// <summary>
    /// Returns status for a transfer. A finished file reports 1 of 1, the current time and no gaps.
    /// An unknown id returns ok = false. An in-progress transfer lists up to 48 missing ranges.
    /// </summary>
    public (bool ok, bool complete, string? relUrl, int received, int total, long lastChunkUtcMs, List<int[]> ranges) GetIncomingCommsSnapshot(string fileId)
    {
        var safeId = SanitizeId(fileId);
        var existing = GetCommsFileUrl(safeId);
        if (existing != null)
            return (true, true, existing, 1, 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), new List<int[]>());

        if (!_incomingComms.TryGetValue(safeId, out var asm))
            return (false, false, null, 0, 0, 0, new List<int[]>());

        lock (asm.Lock)
        {
            var ranges = BuildMissingRangesLocked(asm, 48);
            return (true, false, null, asm.Received.Count, asm.TotalChunks, asm.LastChunkUtcMs, ranges);
        }
    }

    /// <summary>
    /// An empty list means either that nothing is missing or that the id is not being assembled.
    /// Callers cannot tell the two apart from this result.
    /// </summary>
    public List<int[]> GetMissingCommsRanges(string fileId, int maxRanges = 48)
    {
        var safeId = SanitizeId(fileId);
        if (!_incomingComms.TryGetValue(safeId, out var asm))
            return new List<int[]>();
        lock (asm.Lock)
            return BuildMissingRangesLocked(asm, maxRanges);
    }

    /// <summary>
    /// Scans indices 0..TotalChunks-1 and collects inclusive [first, last] runs of missing chunks,
    /// stopping after maxRanges runs. The caller must hold asm.Lock. For example, with 6 chunks and
    /// {0, 3} received, the result is [1,2] and [4,5].
    /// </summary>
    private static List<int[]> BuildMissingRangesLocked(IncomingCommsAssembly asm, int maxRanges)
    {
        var ranges = new List<int[]>();
        int start = -1;
        for (var i = 0; i < asm.TotalChunks; i++)
        {
            var missing = !asm.Received.Contains(i);
            if (missing && start < 0)
                start = i;
            else if (!missing && start >= 0)
            {
                ranges.Add(new[] { start, i - 1 });
                start = -1;
                if (ranges.Count >= maxRanges)
                    break;
            }
        }
        // Closes a missing run that reaches the last index.
        if (start >= 0 && ranges.Count < maxRanges)
            ranges.Add(new[] { start, asm.TotalChunks - 1 });
        return ranges;
    }

    /// <summary>
    /// A cached path counts only if the file still exists. Otherwise any non-".part" file named
    /// "id.*" in the comms folder is found and cached. If several match, the first one listed is
    /// returned.
    /// </summary>
    public string? GetCommsFilePath(string fileId)
    {
        var safeId = SanitizeId(fileId);
        if (_commsFilePaths.TryGetValue(safeId, out var p) && File.Exists(p))
            return p;
        // The id has been through SanitizeId, so the pattern holds only letters, digits, '-', '_'
        // and the trailing ".*".
        var found = Directory.GetFiles(CommsFilesDir, safeId + ".*")
            .FirstOrDefault(f => !f.EndsWith(".part", StringComparison.OrdinalIgnoreCase));
        if (found != null)
        {
            _commsFilePaths[safeId] = found;
            return found;
        }
        return null;
    }

    public string? GetCommsFileUrl(string fileId)
    {
        var path = GetCommsFilePath(fileId);
        if (path == null) return null;
        return "https://briredex.localfiles/comms/" + Path.GetFileName(path);
    }

    /// <summary>
    /// Returns null if the file is not found. Reading past the end gives an empty array.
    /// </summary>
    public byte[]? ReadCommsFileChunk(string fileId, int chunkIndex, int chunkSize)
    {
        var path = GetCommsFilePath(fileId);
        if (path == null) return null;
        var chunk = chunkSize > 0 ? chunkSize : CommsChunkSize;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadChunkFromStream(fs, chunkIndex, chunk);
    }

    /// <summary>
    /// Reads the requested chunks through one shared stream, wraps each in a binary frame and
    /// base64-encodes it. A missing file gives an empty list. An index past the end still yields a
    /// frame with no data bytes.
    /// </summary>
    public List<string> EncodeCommsBinaryBatch(
        string fileId,
        IReadOnlyList<int> indices,
        int totalChunks,
        int chunkSize,
        string localPeerId,
        string fromCallsign,
        string fromUsername)
    {
        var outList = new List<string>(indices.Count);
        var path = GetCommsFilePath(fileId);
        if (path == null || !File.Exists(path)) return outList;
        var chunk = chunkSize > 0 ? chunkSize : CommsChunkSize;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17);
        foreach (var idx in indices)
        {
            var bytes = ReadChunkFromStream(fs, idx, chunk);
            var packed = EncodeCommsBinaryChunk(fileId, idx, totalChunks, chunk, localPeerId,
                fromCallsign, fromUsername, bytes);
            outList.Add(Convert.ToBase64String(packed));
        }
        return outList;
    }

    /// <summary>
    /// For example, a 40000-byte file read with 16384-byte chunks at index 2 starts at byte 32768
    /// and returns 40000 − 32768 = 7232 bytes.
    /// </summary>
    private static byte[] ReadChunkFromStream(FileStream fs, int chunkIndex, int chunkSize)
    {
        var off = (long)chunkIndex * chunkSize;
        if (off >= fs.Length) return Array.Empty<byte>();
        fs.Position = off;
        var size = (int)Math.Min(chunkSize, fs.Length - off);
        var buf = new byte[size];
        var read = 0;
        while (read < size)
        {
            var n = fs.Read(buf, read, size - read);
            if (n == 0) break;
            read += n;
        }
        // If the stream ended early, only the bytes actually read are returned.
        return read == buf.Length ? buf : buf[..read];
    }

    /// <summary>
    /// Stops any assembly in progress and removes both its ".part" file and the cached final file.
    /// Errors from deleting files are ignored.
    /// </summary>
    public void DeleteCommsFile(string fileId)
    {
        var safeId = SanitizeId(fileId);
        if (_incomingComms.TryRemove(safeId, out var asm))
        {
            lock (asm.Lock)
            {
                asm.CloseStreamQuietly();
                try { if (File.Exists(asm.TempPath)) File.Delete(asm.TempPath); } catch { }
            }
        }
        // Only a path that is in the cache is deleted. The ".part" sibling of that path is removed
        // too.
        if (_commsFilePaths.TryRemove(safeId, out var path))
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            try { if (File.Exists(path + ".part")) File.Delete(path + ".part"); } catch { }
        }
    }

    /// <summary>
    /// Vault version of ImportCommsFileFromDisk. It returns no chunk count because vault reads
    /// always use VaultChunkSize.
    /// </summary>
    public (string fileId, string fileName, string mimeType, long size, string relativeUrl) ImportVaultFileFromDisk(string sourcePath)
    {
        var fileId = Guid.NewGuid().ToString();
        var name = Path.GetFileName(sourcePath);
        var mime = GuessMimeType(name);
        var ext = SanitizeExt(name, mime);
        var dest = fileId + ext;
        var destPath = Path.Combine(VaultFilesDir, dest);
        File.Copy(sourcePath, destPath, overwrite: true);
        _vaultFilePaths[fileId] = destPath;
        var size = new FileInfo(destPath).Length;
        return (fileId, name, mime, size, "https://briredex.localfiles/vault/" + dest);
    }

    public (string fileId, string fileName, string mimeType, long size, string relativeUrl) SaveVaultBytes(byte[] data, string fileName, string mimeType)
    {
        var fileId = Guid.NewGuid().ToString();
        var ext = SanitizeExt(fileName, mimeType);
        var dest = fileId + ext;
        var destPath = Path.Combine(VaultFilesDir, dest);
        File.WriteAllBytes(destPath, data);
        _vaultFilePaths[fileId] = destPath;
        return (fileId, fileName, mimeType, data.LongLength, "https://briredex.localfiles/vault/" + dest);
    }

    /// <summary>
    /// Returns base64 chunks starting at startChunk, together with the total chunk count computed
    /// from the file size. A count of zero or less reads one chunk, and reads never go past the
    /// last chunk. For example, with 3 chunks in total, start 2 and count 5 gives just chunk 2.
    /// </summary>
    public (bool ok, int totalChunks, List<string> chunksBase64) ReadVaultChunksBatch(string fileId, int startChunk, int count)
    {
        var safeId = SanitizeId(fileId);
        var path = _vaultFilePaths.TryGetValue(safeId, out var p) && File.Exists(p)
            ? p
            : Directory.GetFiles(VaultFilesDir, safeId + ".*").FirstOrDefault();
        if (path == null || !File.Exists(path))
            return (false, 0, new List<string>());

        _vaultFilePaths[safeId] = path;
        var size = new FileInfo(path).Length;
        var total = Math.Max(1, (int)((size + VaultChunkSize - 1) / VaultChunkSize));
        var outList = new List<string>();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17);
        var end = Math.Min(total, startChunk + Math.Max(1, count));
        for (var i = Math.Max(0, startChunk); i < end; i++)
        {
            var bytes = ReadChunkFromStream(fs, i, VaultChunkSize);
            outList.Add(Convert.ToBase64String(bytes));
        }
        return (true, total, outList);
    }

    /// <summary>
    /// Buffers vault chunks in memory per id and writes the whole file once the number of distinct
    /// indices reaches totalChunks. Progress is that count divided by totalChunks, or by 1 when
    /// totalChunks is zero or less.
    /// </summary>
    public (double progress, string? completedUrl) WriteVaultChunk(
        string fileId, int chunkIndex, int totalChunks, byte[] payload,
        string fileName, string mimeType)
    {
        var safeId = SanitizeId(fileId);
        var dict = _incomingVault.GetOrAdd(safeId, _ => new ConcurrentDictionary<int, byte[]>());
        // A resent index replaces the earlier payload and does not raise the count.
        dict[chunkIndex] = payload;
        var prog = (double)dict.Count / Math.Max(1, totalChunks);

        // Only the call that takes the assembly out of the map writes the file, so chunks that
        // complete it together on several threads do not write it twice.
        if (dict.Count >= totalChunks && _incomingVault.TryRemove(safeId, out _))
        {
            var ext = SanitizeExt(fileName, mimeType);
            var filename = safeId + ext;
            var finalPath = Path.Combine(VaultFilesDir, filename);
            // Chunks are written in index order. Absent or empty entries are skipped, which
            // shortens the file rather than leaving a gap.
            using (var output = new FileStream(finalPath, FileMode.Create, FileAccess.Write))
            {
                for (var i = 0; i < totalChunks; i++)
                {
                    if (dict.TryGetValue(i, out var data) && data.Length > 0)
                        output.Write(data, 0, data.Length);
                }
            }
            _vaultFilePaths[safeId] = finalPath;
            return (1.0, "https://briredex.localfiles/vault/" + filename);
        }

        return (prog, null);
    }

    /// <summary>
    /// Forgets every cached vault path and pending vault upload, then deletes each file in the
    /// vault folder one by one. A file that cannot be deleted is left in place.
    /// </summary>
    public void ClearVault()
    {
        _vaultFilePaths.Clear();
        _incomingVault.Clear();
        try
        {
            if (Directory.Exists(VaultFilesDir))
            {
                foreach (var f in Directory.GetFiles(VaultFilesDir))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies a stored file into a fixed subfolder of the user's Downloads folder and returns the
    /// new path, or null if the source is not found. The display name is used as the file name when
    /// it survives cleaning; otherwise the stored name is used.
    /// </summary>
    public string? ExportToDownloads(string fileId, string displayName, bool isVault)
    {
        string? src = isVault
            ? (_vaultFilePaths.TryGetValue(SanitizeId(fileId), out var vp) ? vp : Directory.GetFiles(VaultFilesDir, SanitizeId(fileId) + ".*").FirstOrDefault())
            : GetCommsFilePath(fileId);
        if (src == null || !File.Exists(src)) return null;

        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "BrireDex");
        Directory.CreateDirectory(downloads);
        // Invalid file-name characters are dropped rather than replaced, so "a/b.txt" becomes
        // "ab.txt".
        var safeName = string.Concat(displayName.Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safeName)) safeName = Path.GetFileName(src);
        var target = Path.Combine(downloads, safeName);
        var n = 1;
        var baseN = Path.GetFileNameWithoutExtension(safeName);
        var ext = Path.GetExtension(safeName);
        // Never overwrites. If "report.pdf" exists, it tries "report (1).pdf", then "report
        // (2).pdf", and so on.
        while (File.Exists(target))
            target = Path.Combine(downloads, $"{baseN} ({n++}){ext}");
        File.Copy(src, target, overwrite: false);
        return target;
    }

    /// <summary>
    /// Opens a stored file with the shell's default handler. It returns false when the file is not
    /// found, when its type is unknown, or when the shell refuses to start it.
    /// </summary>
    public bool OpenFileExternally(string fileId, bool isVault)
    {
        string? path = isVault
            ? (_vaultFilePaths.TryGetValue(SanitizeId(fileId), out var vp) ? vp : Directory.GetFiles(VaultFilesDir, SanitizeId(fileId) + ".*").FirstOrDefault())
            : GetCommsFilePath(fileId);
        if (path == null || !File.Exists(path)) return false;
        // Received files keep the sender's extension, so only types the store knows are handed
        // to the shell: a program or script from a peer is never run.
        if (GuessMimeType(path) == "application/octet-stream") return false;
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Opens Explorer with the file selected. Blank or missing paths and launch errors are ignored.
    /// </summary>
    public void RevealInExplorer(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Checks for the four-byte frame marker and a minimum length of 16 bytes, which is the marker
    /// plus the three 4-byte integers.
    /// </summary>
    public static bool IsCommsBinaryChunk(ReadOnlySpan<byte> bytes)
    {
        return bytes.Length >= 16 &&
               bytes[0] == (byte)'A' && bytes[1] == (byte)'W' &&
               bytes[2] == (byte)'D' && bytes[3] == (byte)'M';
    }

    /// <summary>
    /// Frame layout: marker, then chunkIndex, totalChunks and chunkSize as big-endian int32, then
    /// four length-prefixed UTF-8 strings (peer id, callsign, username, file id), then the raw data
    /// to the end. The header is 24 bytes plus the string bytes.
    /// </summary>
    public static byte[] EncodeCommsBinaryChunk(
        string fileId, int chunkIndex, int totalChunks, int chunkSize,
        string localPeerId, string fromCallsign, string fromUsername, byte[] data)
    {
        using var ms = new MemoryStream(128 + data.Length);
        ms.WriteByte((byte)'A');
        ms.WriteByte((byte)'W');
        ms.WriteByte((byte)'D');
        ms.WriteByte((byte)'M');
        WriteIntBE(ms, chunkIndex);
        WriteIntBE(ms, totalChunks);
        WriteIntBE(ms, chunkSize);
        WriteUtfShort(ms, localPeerId);
        WriteUtfShort(ms, fromCallsign);
        WriteUtfShort(ms, fromUsername);
        WriteUtfShort(ms, fileId);
        if (data.Length > 0)
            ms.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Reverses EncodeCommsBinaryChunk. A frame that is cut short makes a read run past the array
    /// end, and the catch turns that into null.
    /// </summary>
    public static (int chunkIndex, int totalChunks, int chunkSize, string localPeerId, string fromCallsign, string fromUsername, string fileId, byte[] data)?
        DecodeCommsBinaryChunk(byte[] raw)
    {
        if (!IsCommsBinaryChunk(raw)) return null;
        try
        {
            var pos = 4;
            var chunkIndex = ReadIntBE(raw, ref pos);
            var totalChunks = ReadIntBE(raw, ref pos);
            var chunkSize = ReadIntBE(raw, ref pos);
            var localPeerId = ReadUtfShort(raw, ref pos);
            var fromCallsign = ReadUtfShort(raw, ref pos);
            var fromUsername = ReadUtfShort(raw, ref pos);
            var fileId = ReadUtfShort(raw, ref pos);
            // Everything after the last string is data. The range operator copies it into a new
            // array.
            var data = pos < raw.Length ? raw[pos..] : Array.Empty<byte>();
            return (chunkIndex, totalChunks, chunkSize, localPeerId, fromCallsign, fromUsername, fileId, data);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Most significant byte first. For example, 300 is written as 00 00 01 2C.
    /// </summary>
    private static void WriteIntBE(Stream s, int v)
    {
        s.WriteByte((byte)((v >> 24) & 0xff));
        s.WriteByte((byte)((v >> 16) & 0xff));
        s.WriteByte((byte)((v >> 8) & 0xff));
        s.WriteByte((byte)(v & 0xff));
    }

    /// <summary>
    /// Rebuilds the value with shifts. A first byte of 0x80 or above yields a negative int, so −1
    /// round-trips through FF FF FF FF.
    /// </summary>
    private static int ReadIntBE(byte[] b, ref int pos)
    {
        var v = (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];
        pos += 4;
        return v;
    }

    /// <summary>
    /// A 2-byte big-endian length followed by the UTF-8 bytes. Null is written as an empty string,
    /// and text longer than 65535 bytes is cut to that length. For example, "abc" becomes 00 03 61
    /// 62 63.
    /// </summary>
    private static void WriteUtfShort(Stream s, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text ?? "");
        var n = Math.Min(bytes.Length, 65535);
        s.WriteByte((byte)((n >> 8) & 0xff));
        s.WriteByte((byte)(n & 0xff));
        s.Write(bytes, 0, n);
    }

    private static string ReadUtfShort(byte[] b, ref int pos)
    {
        var n = (b[pos] << 8) | b[pos + 1];
        pos += 2;
        var s = Encoding.UTF8.GetString(b, pos, n);
        pos += n;
        return s;
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so the id cannot add path separators, dots or
    /// wildcards to the file names and search patterns built from it.
    /// </summary>
    private static string SanitizeId(string id) =>
        string.Concat(id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'));

    /// <summary>
    /// Maps a lowercase extension to a MIME type. Anything unlisted, including no extension,
    /// becomes "application/octet-stream".
    /// </summary>
    public static string GuessMimeType(string fileName)
    {
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".mov" => "video/quicktime",
            ".m4a" => "audio/mp4",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".pdf" => "application/pdf",
            ".txt" or ".log" => "text/plain",
            ".json" => "application/json",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// State for one comms file being received. Its mutable fields are changed under Lock once the
    /// object is shared through _incomingComms.
    /// </summary>
    private sealed class IncomingCommsAssembly
    {
        public readonly string FileId;
        public string TempPath;
        public string FinalPath;
        public string RelativeUrl;
        public int TotalChunks;
        public int ChunkSize;
        public long ExpectedSize;
        public FileStream? Stream;
        /// <summary>
        /// Distinct chunk indices that have been written to TempPath. Its count drives progress and
        /// completion.
        /// </summary>
        public readonly HashSet<int> Received = new();
        public readonly object Lock = new();
        public long LastChunkUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public IncomingCommsAssembly(string fileId, string tempPath, string finalPath, string relativeUrl, int totalChunks, int chunkSize, long expectedSize = 0)
        {
            FileId = fileId;
            TempPath = tempPath;
            FinalPath = finalPath;
            RelativeUrl = relativeUrl;
            TotalChunks = totalChunks;
            ChunkSize = chunkSize;
            ExpectedSize = expectedSize;
        }

        /// <summary>
        /// Flushes and disposes the stream, ignoring errors, then sets it to null so the next chunk
        /// write reopens the ".part" file.
        /// </summary>
        public void CloseStreamQuietly()
        {
            try { Stream?.Flush(); } catch { }
            try { Stream?.Dispose(); } catch { }
            Stream = null;
        }
    }
}
