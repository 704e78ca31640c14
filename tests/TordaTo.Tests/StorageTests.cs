/*
 * Tests the local store on a private home folder: HOME points at a fresh temp folder per test and
 * XDG_DATA_HOME is cleared, so the store's root, vault files and Downloads exports land under it
 * and are deleted afterwards. The tests cover saved UI state, splitting a comms file into encoded
 * frames and rebuilding it from chunks that arrive out of order, and refusing frames and chunks
 * that do not fit. They also cover reading and rebuilding vault chunks, two chunks completing one
 * vault file at once, which file types may go to the shell, and name clashes on export.
 */
using System.Text;
using TordaTo.Storage;
using Xunit;

namespace TordaTo.Tests;

/// <summary>Every test here gets its own home folder, so the store and Downloads live in a temp folder.</summary>
public sealed class StorageTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("tordato-home").FullName;
    private readonly LocalDataStore _store;

    public StorageTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // LocalApplicationData is only given out where the folder exists, as it always does on Windows.
        Directory.CreateDirectory(Path.Combine(_home, ".local", "share"));
        _store = new LocalDataStore();
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>
    /// Byte i is i times 7 cut to one byte, for example index 40 gives 280, stored as 24, so a
    /// chunk in the wrong place changes the content.
    /// </summary>
    private static byte[] Sample(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public void UiState_IsSavedAndLoadedBack()
    {
        Assert.StartsWith(_home, _store.RootDir);
        // With nothing saved, the state loads as "{}".
        Assert.Equal("{}", _store.LoadStateJson());
        _store.SaveStateJson("{\"tab\":\"vault\"}");
        // A second store instance reads the saved text back, so the state lives on disk rather
        // than in memory.
        Assert.Equal("{\"tab\":\"vault\"}", new LocalDataStore().LoadStateJson());
    }

    [Fact]
    public void CommsFile_SentInChunks_IsRebuiltByTheReceiver()
    {
        // Two full chunks plus 500 bytes must split into 3 chunks.
        byte[] original = Sample(LocalDataStore.CommsChunkSize * 2 + 500);
        var sent = _store.SaveCommsBytes(original, "photo.png", "image/png");
        Assert.Equal(3, sent.totalChunks);
        // Gives one Base64 string per listed index, decoded back to frame bytes below.
        var frames = _store.EncodeCommsBinaryBatch(sent.fileId, new[] { 0, 1, 2 }, sent.totalChunks, LocalDataStore.CommsChunkSize, "peerA", "BASE-01", "base01");

        const string rxId = "rx-file-1";
        // The receiver registers the file under its own id, different from the sender's fileId,
        // and every chunk is written under that id.
        _store.RegisterExpectedCommsFile(rxId, "photo.png", "image/png", 3, LocalDataStore.CommsChunkSize, original.Length);
        string? completedUrl = null;
        // Chunks arrive as 0, 2, 1; before the last one, 2 of 3 are in and the gap is reported as
        // the inclusive range [1, 1].
        foreach (int i in new[] { 0, 2, 1 })
        {
            var chunk = LocalDataStore.DecodeCommsBinaryChunk(Convert.FromBase64String(frames[i]))!.Value;
            Assert.Equal((i, 3, "BASE-01", sent.fileId), (chunk.chunkIndex, chunk.totalChunks, chunk.fromCallsign, chunk.fileId));
            if (i == 1)
            {
                var snapshot = _store.GetIncomingCommsSnapshot(rxId);
                Assert.True(snapshot.ok && !snapshot.complete);
                Assert.Equal((2, 3), (snapshot.received, snapshot.total));
                Assert.Equal(new[] { 1, 1 }, Assert.Single(snapshot.ranges));
                Assert.Equal(new[] { 1, 1 }, Assert.Single(_store.GetMissingCommsRanges(rxId)));
            }
            // The result carries a completed URL only for the write that finishes the file, so
            // after the loop it holds the last write's value.
            completedUrl = _store.WriteIncomingCommsChunk(rxId, chunk.chunkIndex, chunk.totalChunks, chunk.chunkSize, chunk.data).completedUrl;
        }

        // The URL is built from the receiver's id plus the extension taken from the registered
        // name.
        Assert.Equal("https://briredex.localfiles/comms/rx-file-1.png", completedUrl);
        Assert.Equal(completedUrl, _store.GetCommsFileUrl(rxId));
        string path = _store.GetCommsFilePath(rxId)!;
        Assert.Equal(original, File.ReadAllBytes(path));

        // Deleting removes the file from disk, and the path lookup then gives null.
        _store.DeleteCommsFile(rxId);
        Assert.False(File.Exists(path));
        Assert.Null(_store.GetCommsFilePath(rxId));
    }

    [Fact]
    public void CommsChunks_ThatDoNotFit_AreRefused()
    {
        // Frames without the expected leading magic are refused with null.
        Assert.Null(LocalDataStore.DecodeCommsBinaryChunk(Encoding.UTF8.GetBytes("NOPE-this-is-not-a-frame")));
        // The magic is right but the header is cut short.
        Assert.Null(LocalDataStore.DecodeCommsBinaryChunk(Encoding.ASCII.GetBytes("AWDM").Concat(new byte[12]).Concat(new byte[] { 0, 9 }).ToArray()));

        // Index 2 is out of range for a file of 2 chunks, where the valid indexes are 0 and 1, so
        // nothing is recorded: 0 of 2 received and both chunks missing as the range [0, 1].
        var result = _store.WriteIncomingCommsChunk("rx-2", 2, 2, 4, new byte[] { 1, 2, 3, 4 });
        Assert.Equal((0, 2), (result.received, result.total));
        Assert.Equal(new[] { 0, 1 }, Assert.Single(_store.GetMissingCommsRanges("rx-2")));
    }

    [Fact]
    public void Vault_IsReadInChunks_RebuiltAndCleared()
    {
        byte[] original = Sample(LocalDataStore.VaultChunkSize * 2 + 10);
        var saved = _store.SaveVaultBytes(original, "notes.pdf", "application/pdf");
        // The count of 10 reaches past the end, yet the batch reports 3 chunks, as the file holds
        // only that many.
        var batch = _store.ReadVaultChunksBatch(saved.fileId, 0, 10);
        Assert.True(batch.ok);
        Assert.Equal(3, batch.totalChunks);

        (double progress, string? completedUrl) written = default;
        for (int i = 0; i < batch.chunksBase64.Count; i++)
            written = _store.WriteVaultChunk("copy-1", i, batch.totalChunks, Convert.FromBase64String(batch.chunksBase64[i]), "notes.pdf", "application/pdf");
        // Only the final write reports full progress, 1.0, and the URL under the new id.
        Assert.Equal((1.0, "https://briredex.localfiles/vault/copy-1.pdf"), written);
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(_store.VaultFilesDir, "copy-1.pdf")));

        _store.ClearVault();
        Assert.Empty(Directory.GetFiles(_store.VaultFilesDir));
        // After ClearVault, reading the original id reports failure instead of throwing.
        Assert.False(_store.ReadVaultChunksBatch(saved.fileId, 0, 1).ok);
    }

    [Fact]
    public void VaultChunks_ArrivingTogether_WriteTheFileOnce()
    {
        // Repeated 500 times because two writes truly overlapping is rare in any single try.
        for (int n = 0; n < 500; n++)
        {
            string id = "together-" + n;
            int completions = 0, ready = 0;
            var threads = Enumerable.Range(0, 2).Select(i => new Thread(() =>
            {
                Interlocked.Increment(ref ready);
                // Each thread spins until both have started, so their writes run as close together
                // as possible.
                while (Volatile.Read(ref ready) < 2) { }
                // Chunks of 100 and 101 bytes differ, so the file content also shows chunk 0 was
                // placed before chunk 1.
                if (_store.WriteVaultChunk(id, i, 2, Sample(100 + i), "notes.pdf", "application/pdf").completedUrl != null)
                    Interlocked.Increment(ref completions);
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            // Exactly one of the two writers may see the completion URL.
            Assert.Equal(1, completions);
            Assert.Equal(Sample(100).Concat(Sample(101)), File.ReadAllBytes(Path.Combine(_store.VaultFilesDir, id + ".pdf")));
        }
    }

    /// <summary>
    /// SetUnixFileMode and the PATH separator ':' below apply only off Windows.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void OpenFileExternally_HandsOnlyKnownTypesToTheShell()
    {
        // The shell's opener here is a script that does nothing, first on PATH.
        string bin = Directory.CreateDirectory(Path.Combine(_home, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        string? path = Environment.GetEnvironmentVariable("PATH");
        // The fake opener is put first on PATH, so the store's launch finds it and returns without
        // opening anything.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var photo = _store.SaveCommsBytes(Sample(10), "photo.png", "image/png");
            // A PNG in comms is handed on, so the call reports true.
            Assert.True(_store.OpenFileExternally(photo.fileId, isVault: false));
            _store.WriteVaultChunk("setup", 0, 1, Sample(10), "setup.exe", "application/octet-stream");
            // A vault file named setup.exe is refused, even though the file exists.
            Assert.False(_store.OpenFileExternally("setup", isVault: true));
        }
        finally
        {
            // PATH is process-wide, so it is put back even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void ExportToDownloads_Twice_GivesTheSecondCopyANewName()
    {
        var saved = _store.SaveCommsBytes(Sample(100), "photo.png", "image/png");
        string first = _store.ExportToDownloads(saved.fileId, "photo.png", isVault: false)!;
        string second = _store.ExportToDownloads(saved.fileId, "photo.png", isVault: false)!;
        // The first export keeps its name inside a subfolder of the temp home's Downloads.
        Assert.Equal(Path.Combine(_home, "Downloads", "BrireDex", "photo.png"), first);
        // A second export of the same name gets " (1)" before the extension instead of overwriting
        // the first copy.
        Assert.Equal(Path.Combine(_home, "Downloads", "BrireDex", "photo (1).png"), second);
        Assert.Equal(Sample(100), File.ReadAllBytes(second));
    }
}
