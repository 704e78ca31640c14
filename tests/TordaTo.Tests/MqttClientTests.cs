/*
 * Tests the channel and inbox MQTT clients end to end against live brokers, so each test uses
 * random channel and inbox names to keep runs from seeing each other's traffic. Each test first
 * waits, bounded by Within, until every client reports its brokers up, then pauses briefly before
 * sending. The channel test checks that delivery is filtered by passphrase, by the sender's own id
 * and by ToId, and that a message carried by two brokers surfaces once. The inbox test covers
 * signals, a large binary frame sent over a one-shot connection, and refusal of a blank inbox
 * name.
 */
using System.Collections.Concurrent;
using TordaTo.Signaling;
using TordaTo.Storage;
using Xunit;

namespace TordaTo.Tests;

/// <summary>Runs against the two local brokers that tests/run.sh starts.</summary>
public sealed class MqttClientTests
{
    /// <summary>
    /// Races the task against a delay of ms milliseconds, 10 seconds by default; Assert.Same fails
    /// if the delay finishes first, otherwise awaiting the task again returns its result or
    /// rethrows its exception.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task, int ms = 10000)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(ms)));
        return await task;
    }

    /// <summary>
    /// Appends the first 8 hex characters of a new GUID, so "ch-" gives a name like ch- followed by
    /// eight characters.
    /// </summary>
    private static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Channel_DeliversEachMessageOnce_ToTheOtherPeersOfTheSameChannel()
    {
        string channel = NewName("ch-");
        using var a = new ChannelMqttClient("peer-a");
        using var b = new ChannelMqttClient("peer-b");
        using var stranger = new ChannelMqttClient("peer-c");
        var toA = new ConcurrentQueue<SignalMessage>();
        var toB = new ConcurrentQueue<SignalMessage>();
        var toStranger = new ConcurrentQueue<SignalMessage>();
        a.OnSignalReceived += toA.Enqueue;
        b.OnSignalReceived += toB.Enqueue;
        stranger.OnSignalReceived += toStranger.Enqueue;

        // CONNECTED names every broker that is up; both must be, so each message arrives twice.
        var bothUp = new[] { a, b, stranger }.Select(c =>
        {
            // Continuations run asynchronously so the awaiting test code does not run inline on
            // the client's event thread.
            var up = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only a CONNECTED state whose host text contains " + " counts, meaning more than one
            // broker is up.
            c.OnStateChanged += (state, hosts) => { if (state == "CONNECTED" && hosts!.Contains(" + ")) up.TrySetResult(true); };
            return up.Task;
        }).ToArray();
        a.Connect(channel, "pass123");
        b.Connect(channel, "pass123");
        // Same channel but a different passphrase, which gives a different topic and key, so this
        // client must hear nothing.
        stranger.Connect(channel, "another-pass");
        await Within(Task.WhenAll(bothUp));
        await Task.Delay(300);

        a.Send(new SignalMessage { Type = "HELLO", FromId = "peer-a", FromCallsign = "PC-A", Text = "one" });
        // Addressed to peer-x, so b must not surface it even though it shares the channel.
        a.Send(new SignalMessage { Type = "HELLO", FromId = "peer-a", ToId = "peer-x", Text = "for someone else" });
        a.Send(new SignalMessage { Type = "HELLO", FromId = "peer-a", ToId = "peer-b", Text = "two" });
        // Polls up to 50 times 100 ms, 5 seconds, for b's two messages, then waits a further
        // second so any duplicate or stray copy would already have arrived.
        for (int i = 0; i < 50 && toB.Count < 2; i++) await Task.Delay(100);
        await Task.Delay(1000);

        // Exactly one copy each of "one" and "two" despite two brokers; the texts are sorted
        // because arrival order is not fixed.
        Assert.Equal(new[] { "one", "two" }, toB.Select(m => m.Text).OrderBy(t => t));
        Assert.Equal("PC-A", toB.First(m => m.Text == "one").FromCallsign);
        // The sender's own messages must not come back to it.
        Assert.Empty(toA);
        Assert.Empty(toStranger);
    }

    [Fact]
    public async Task Inbox_DeliversSignalsAndWholeBinaryFrames()
    {
        string inboxName = NewName("awpc_rx_");
        using var rx = new GlobalInboxClient("peer_rx");
        using var tx = new GlobalInboxClient("peer_tx");
        using var oneShot = new GlobalInboxClient("peer_once");
        var gotSignal = new TaskCompletionSource<SignalMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var gotFrame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var rxUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var txUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        rx.OnInboxSignal += s => gotSignal.TrySetResult(s);
        rx.OnBinaryChunk += f => gotFrame.TrySetResult(f);
        // The receiver waits until both brokers are connected, while the sender needs only one.
        rx.OnConnectedBrokersChanged += n => { if (n == 2) rxUp.TrySetResult(true); };
        tx.OnConnectedBrokersChanged += n => { if (n > 0) txUp.TrySetResult(true); };
        // Listens on the name uppercased with a leading space while the sender uses the plain
        // lowercase name, so the test expects inbox names to be trimmed and case-folded.
        rx.StartListening(new[] { " " + inboxName.ToUpperInvariant() });
        tx.StartListening(new[] { NewName("awpc_tx_") });
        await Within(Task.WhenAll(rxUp.Task, txUp.Task));
        await Task.Delay(300);

        var signal = new SignalMessage { Type = "COMMS_MSG", FromId = "peer_tx", FromCallsign = "PC-UNIT", Text = "{\"txt\":\"hi\"}" };
        Assert.True(await tx.SendToUserInboxAsync(inboxName, signal));
        var received = await Within(gotSignal.Task);
        Assert.Equal(("COMMS_MSG", "PC-UNIT", signal.Text), (received.Type, received.FromCallsign, received.Text));

        // A client with no open broker session sends over a one-shot connection; the frame is
        // larger than one MQTT length byte pair can say.
        byte[] frame = LocalDataStore.EncodeCommsBinaryChunk("fid-1", 0, 1, 20000, "peer_once", "BASE-01", "base01", new byte[20000]);
        Assert.True(await oneShot.SendBinaryChunkAsync(inboxName, frame));
        // The receiver must get the whole frame in one event, byte for byte equal.
        Assert.Equal(frame, await Within(gotFrame.Task));

        // A blank inbox name makes the send return false rather than throw.
        Assert.False(await tx.SendToUserInboxAsync("   ", signal));
    }
}
