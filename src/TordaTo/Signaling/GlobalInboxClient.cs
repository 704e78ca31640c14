/*
 * Keeps a listening connection open to each of two public MQTT brokers over TLS, subscribes to
 * inbox topics derived from this PC's names, decrypts incoming messages and raises them as events.
 * Each BrokerSession owns one socket, a write lock shared by publishers, the PUBACK sender and the
 * ping task, and a table of publishes awaiting acknowledgement that the session's read loop
 * resolves. StartListening launches one reconnecting RunBrokerLoopAsync per broker, and
 * RunSessionAsync does CONNECT, SUBSCRIBE, keep-alive pings and reading. Outbound signals are
 * encrypted with the target name's key and count as sent only on a PUBACK: open sessions are tried
 * first, then short-lived one-shot connections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordaTo.Crypto;

namespace TordaTo.Signaling
{
    /// <summary>
    /// Always-on PC signaling channel. Subscribes to the topic derived from "inbox:{name}" on the same public MQTT
    /// brokers the phones use. Two brokers in parallel: each opens its own keep-alive connection and
    /// re-subscribes after any blip, so a signal sends over whichever broker both peers believe is up.
    /// Sends are QoS 1 per-packet-id awaited PUBACKs,
    /// falling back to a one-shot connection when no broker is open.
    /// </summary>
    public sealed class GlobalInboxClient : IDisposable
    {
        /// <summary>
        /// Announced to the broker in CONNECT; the ping task writes every 39 s, inside this window,
        /// so the broker does not drop an idle connection.
        /// </summary>
        private const int KeepAliveSeconds = 45;
        /// <summary>
        /// How long a keep-alive publish waits for its PUBACK before the session is treated as dead
        /// and torn down.
        /// </summary>
        private const int PubAckTimeoutMs = 6500;

        /// <summary>
        /// Order matters: publishes try these front to back, and preferEmqx reverses the order so
        /// the second entry is tried first.
        /// </summary>
        static readonly (string Host, int Port)[] PrimaryBrokers =
        {
            ("broker.hivemq.com", 8883),
            ("broker.emqx.io", 8883),
        };

        /// <summary>
        /// State for one broker connection. Tcp and Ssl are cleared by CloseQuietly and replaced by
        /// each reconnect, so code that captured an older stream compares it with Ssl before
        /// writing.
        /// </summary>
        private sealed class BrokerSession
        {
            public readonly string Host;
            public readonly int Port;
            public TcpClient? Tcp;
            public SslStream? Ssl;
            public volatile bool Connected;
            /// <summary>
            /// Serialises every write on the stream (CONNECT, SUBSCRIBE, PUBLISH, PUBACK, PINGREQ)
            /// so packets from different tasks never interleave on the wire.
            /// </summary>
            public readonly SemaphoreSlim WriteLock = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Maps packet id to the completion of a publish in flight; the read loop sets it true
            /// on PUBACK, CloseQuietly sets it false.
            /// </summary>
            public readonly ConcurrentDictionary<int, TaskCompletionSource<bool>> PendingPubAcks = new();
            int _packetId = 100;

            public BrokerSession(string host, int port)
            {
                Host = host;
                Port = port;
            }

            /// <summary>
            /// Lock-free counter over 100..65000 that returns the current value and advances it;
            /// the retry loop handles races between concurrent publishers and SUBSCRIBE. Example:
            /// at 65000 it returns 65000 and stores 100, so ids stay nonzero and fit the 16-bit
            /// field.
            /// </summary>
            public int NextPacketId()
            {
                int current;
                int next;
                do
                {
                    current = _packetId;
                    next = current >= 65000 ? 100 : current + 1;
                } while (Interlocked.CompareExchange(ref _packetId, next, current) != current);
                return current;
            }

            /// <summary>
            /// Idempotent teardown: Interlocked.Exchange hands each stream to exactly one caller
            /// for disposal, and every waiting publish is completed with false so it returns at
            /// once instead of waiting out its timeout. Disposing the stream also makes the blocked
            /// read in RunSessionAsync fail, which ends the session and lets the loop reconnect.
            /// </summary>
            public void CloseQuietly()
            {
                Connected = false;
                var oldSsl = Interlocked.Exchange(ref Ssl, null);
                var oldTcp = Interlocked.Exchange(ref Tcp, null);
                foreach (var kv in PendingPubAcks)
                {
                    if (PendingPubAcks.TryRemove(kv.Key, out var pending))
                        pending.TrySetResult(false);
                }
                try { oldSsl?.Dispose(); } catch { }
                try { oldTcp?.Dispose(); } catch { }
            }

            /// <summary>QoS 1 publish; resolves true only once the broker PUBACKs this packet id.</summary>
            public async Task<bool> PublishQos1Async(string topic, byte[] payloadBytes, CancellationToken ct = default)
            {
                // Captured once so the write below goes only to the connection that was open when
                // this publish started.
                var ssl = Ssl;
                if (!Connected || ssl == null) return false;
                int pid = NextPacketId();
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Registered before the write so a PUBACK that arrives immediately still finds its
                // waiter.
                PendingPubAcks[pid] = tcs;
                var pkt = MqttPacketHelper.BuildPublish(topic, payloadBytes, qos: 1, packetId: pid);
                try
                {
                    await WriteLock.WaitAsync(ct);
                    try
                    {
                        // Re-checked under the lock: a reconnect or teardown during the wait would
                        // otherwise send this packet on a disposed or newer stream.
                        if (!ReferenceEquals(Ssl, ssl) || !Connected) return false;
                        await ssl.WriteAsync(pkt, ct);
                        await ssl.FlushAsync(ct);
                    }
                    finally { WriteLock.Release(); }

                    using var timeoutCts = new CancellationTokenSource(PubAckTimeoutMs);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                    // Races the PUBACK against a delay ended by the 6.5 s timeout or the caller's
                    // token. Awaiting tcs afterwards matters because CloseQuietly completes it
                    // with false, which must not count as delivery.
                    bool gotAck = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, linked.Token)) == tcs.Task;
                    if (gotAck)
                        gotAck = await tcs.Task;
                    if (gotAck) return true;

                    // A missing PUBACK without caller cancellation is taken as a dead connection:
                    // closing it lets RunBrokerLoopAsync reconnect and lets the caller fall back
                    // to another broker.
                    if (!ct.IsCancellationRequested)
                        CloseQuietly();
                    return false;
                }
                catch
                {
                    CloseQuietly();
                    return false;
                }
                finally
                {
                    // Always removes the waiter, so the table holds only publishes still in
                    // flight.
                    PendingPubAcks.TryRemove(pid, out _);
                }
            }

            /// <summary>Sends a PUBACK off the read loop so inbound processing never waits on back-pressure.</summary>
            public void SendPubAckAsync(SslStream expectedSsl, int packetId)
            {
                // The write lock may be held by a slow publish or ping; running on the thread pool
                // keeps the read loop from stalling behind it. Errors are swallowed, leaving the
                // broker to redeliver.
                _ = Task.Run(async () =>
                {
                    var ack = MqttPacketHelper.BuildPubAck(packetId);
                    await WriteLock.WaitAsync();
                    try
                    {
                        // Skips the ack if its connection has been replaced, since a packet id
                        // means something only on the connection it arrived on.
                        if (ReferenceEquals(Ssl, expectedSsl) && Connected)
                        {
                            await expectedSsl.WriteAsync(ack);
                            await expectedSsl.FlushAsync();
                        }
                    }
                    catch { }
                    finally
                    {
                        WriteLock.Release();
                    }
                });
            }
        }

        readonly string _localPeerId;
        /// <summary>
        /// Replaced wholesale by StartListening; NotifyBrokerCount and the send methods iterate
        /// whichever list is current.
        /// </summary>
        List<BrokerSession> _sessions;

        CancellationTokenSource? _cts;
        /// <summary>
        /// Normalised names of the current subscription, compared in order by StartListening to
        /// detect a repeat call.
        /// </summary>
        List<string> _subscribedNames = new List<string>();

        /// <summary>
        /// Trimming and lower-casing give sender and receiver the same topic and key, so "Desk "
        /// and "desk" reach one inbox; topic and key come from the same label and a fixed context
        /// string.
        /// </summary>
        public static string InboxTopicFor(string name) =>
            ChannelCrypto.DeriveTopic("inbox:" + name.Trim().ToLowerInvariant(), "briredex-global-ping");

        public static byte[] InboxKeyFor(string name) =>
            ChannelCrypto.DeriveKey("inbox:" + name.Trim().ToLowerInvariant(), "briredex-global-ping");

        /// <summary>
        /// Raised on the thread pool, never on the read loop, and only for decrypted signals whose
        /// FromId differs from this peer's id.
        /// </summary>
        public event Action<SignalMessage>? OnInboxSignal;
        public event Action<byte[]>? OnBinaryChunk;
        /// <summary>
        /// Carries the number of sessions currently Connected (0 to 2), raised on every connect,
        /// disconnect and stop.
        /// </summary>
        public event Action<int>? OnConnectedBrokersChanged;

        public GlobalInboxClient(string localPeerId)
        {
            _localPeerId = localPeerId;
            // One session per broker, in PrimaryBrokers order.
            _sessions = PrimaryBrokers.Select(b => new BrokerSession(b.Host, b.Port)).ToList();
        }

        /// <summary>Subscribe (spread over both brokers) to this peer's own inbox topic(s). Idempotent.</summary>
        public void StartListening(IEnumerable<string> names)
        {
            // Normalised the same way as InboxTopicFor; blanks are dropped and duplicates removed,
            // so " A" and "a" subscribe once.
            var cleaned = names.Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Length > 0).Distinct().ToList();
            if (cleaned.Count == 0) return;
            // The same names in the same order while already listening is a no-op; a reordered
            // list restarts every connection.
            if (_cts != null && cleaned.SequenceEqual(_subscribedNames)) return;

            StopListening();
            // Fresh sessions, so loops of the earlier listen that are still ending close only their
            // own connections.
            _sessions = PrimaryBrokers.Select(b => new BrokerSession(b.Host, b.Port)).ToList();
            _subscribedNames = cleaned;
            var cts = new CancellationTokenSource();
            _cts = cts;
            foreach (var session in _sessions)
                _ = Task.Run(() => RunBrokerLoopAsync(session, cleaned, cts.Token), cts.Token);
        }

        public void StopListening()
        {
            // Exchange makes a second StopListening or Dispose find null and skip the cancel.
            var cts = Interlocked.Exchange(ref _cts, null);
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }
            // Closing the streams unblocks pending reads at once rather than waiting for the token
            // to be observed.
            foreach (var s in _sessions) s.CloseQuietly();
            _subscribedNames = new List<string>();
            OnConnectedBrokersChanged?.Invoke(0);
        }

        /// <summary>Best-effort fire-and-forget publish to the peer's inbox over every open broker. Kept for call sites that don't await delivery.</summary>
        public void SendToUserInbox(string targetName, SignalMessage message)
        {
            var trimmed = targetName.Trim().ToLowerInvariant();
            if (trimmed.Length == 0) return;
            var topic = InboxTopicFor(trimmed);
            var key = InboxKeyFor(trimmed);
            // Encrypted with the recipient's key, the same one its HandlePublish derives from the
            // topic it subscribed to.
            var envelope = ChannelCrypto.Encrypt(message.ToJson(), key);
            var payloadBytes = Encoding.UTF8.GetBytes(envelope);

            _ = Task.Run(async () =>
            {
                // Publishes over every connected session, not just the first, so the message may
                // arrive twice; only when none acknowledges are one-shot connections tried,
                // stopping at the first success.
                bool sent = false;
                foreach (var session in _sessions)
                {
                    if (!session.Connected) continue;
                    if (await session.PublishQos1Async(topic, payloadBytes)) sent = true;
                }
                if (!sent)
                {
                    foreach (var (host, port) in PrimaryBrokers)
                    {
                        if (await PublishOneShotQos1Async(host, port, topic, payloadBytes)) break;
                    }
                }
            });
        }

        /// <summary>Awaitable, ordered control-plane publish (preferEmqx biases toward the secondary broker).</summary>
        public async Task<bool> SendToUserInboxAsync(string targetName, SignalMessage message, bool preferEmqx = false, CancellationToken ct = default)
        {
            var trimmed = targetName.Trim().ToLowerInvariant();
            if (trimmed.Length == 0) return false;
            var topic = InboxTopicFor(trimmed);
            var key = InboxKeyFor(trimmed);
            var envelope = ChannelCrypto.Encrypt(message.ToJson(), key);
            return await PublishReliableAsync(topic, Encoding.UTF8.GetBytes(envelope), preferEmqx, ct);
        }

        /// <summary>Binary inbox frame; same inbox topic/crypto as control signals.</summary>
        public async Task<bool> SendBinaryChunkAsync(string targetName, byte[] rawChunkFrame, bool preferEmqx = false, CancellationToken ct = default)
        {
            var trimmed = targetName.Trim().ToLowerInvariant();
            if (trimmed.Length == 0) return false;
            var topic = InboxTopicFor(trimmed);
            var key = InboxKeyFor(trimmed);
            var envelope = ChannelCrypto.EncryptBinary(rawChunkFrame, key);
            return await PublishReliableAsync(topic, envelope, preferEmqx, ct);
        }

        /// <summary>
        /// True only once a broker explicitly PUBACKs this exact packet id: a dropped packet retries
        /// over the other broker instead of silently looking delivered.
        /// </summary>
        private async Task<bool> PublishReliableAsync(string topic, byte[] payloadBytes, bool preferEmqx, CancellationToken ct)
        {
            // Returns on the first acknowledged publish, so a second broker is used only when the
            // first is closed or its PUBACK does not arrive.
            IEnumerable<BrokerSession> order = preferEmqx ? _sessions.AsEnumerable().Reverse() : _sessions;
            foreach (var session in order)
            {
                if (!session.Connected) continue;
                if (await session.PublishQos1Async(topic, payloadBytes, ct)) return true;
            }
            // No open keep-alive connection (or a confirmed publish failure): one-shot connections,
            // again waiting for that packet's PUBACK.
            IEnumerable<(string Host, int Port)> brokers = preferEmqx ? PrimaryBrokers.Reverse() : PrimaryBrokers;
            // The one-shot path runs on its own 6 s budget and does not take the caller's token.
            foreach (var (host, port) in brokers)
            {
                if (await PublishOneShotQos1Async(host, port, topic, payloadBytes)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reconnects until cancelled. Backoff starts at 2 s and doubles only after attempts that
        /// never connected: 2, 4, 8, 16, then capped at 20 s; any session that reached the
        /// connected state resets it to 2 s for the next wait.
        /// </summary>
        private async Task RunBrokerLoopAsync(BrokerSession session, List<string> names, CancellationToken ct)
        {
            int backoffMs = 2000;
            while (!ct.IsCancellationRequested)
            {
                bool didConnect = false;
                try
                {
                    await RunSessionAsync(session, names, () => { didConnect = true; backoffMs = 2000; NotifyBrokerCount(); }, ct);
                }
                catch { }
                finally
                {
                    // Runs however the session ended, so pending publishes fail fast and the
                    // broker count reflects the drop.
                    session.CloseQuietly();
                    NotifyBrokerCount();
                }

                if (ct.IsCancellationRequested) break;
                try { await Task.Delay(backoffMs, ct); }
                catch { break; }
                if (!didConnect) backoffMs = Math.Min(backoffMs * 2, 20000);
            }
        }

        private async Task RunSessionAsync(BrokerSession session, List<string> names, Action onConnected, CancellationToken ct)
        {
            // 8 s bound on connecting and the TLS handshake.
            var (tcp, ssl) = await MqttPacketHelper.ConnectTlsAsync(session.Host, session.Port, 8000, ct);
            // Stored before CONNECT so CloseQuietly from StopListening can dispose a session that
            // is still handshaking.
            session.Tcp = tcp;
            session.Ssl = ssl;

            // A new random client id per connection; with clean session set, the broker keeps no
            // subscriptions across reconnects, so every connection subscribes again below.
            string cid = "awinpc_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            await session.WriteLock.WaitAsync(ct);
            try
            {
                await ssl.WriteAsync(MqttPacketHelper.BuildConnect(cid, KeepAliveSeconds), ct);
                await ssl.FlushAsync(ct);
            }
            finally { session.WriteLock.Release(); }

            // CONNACK must be packet type 2 with return code 0 in its second body byte; anything
            // else, or EOF, throws and the loop backs off.
            var connack = await MqttPacketHelper.ReadPacketAsync(ssl, ct);
            if (connack == null || connack.Value.Type != 0x02 || connack.Value.Body.Length < 2 || connack.Value.Body[1] != 0x00)
                throw new IOException("Inbox CONNACK rejected on " + session.Host);

            // Maps each subscribed topic back to its key so HandlePublish can decrypt without
            // re-deriving.
            var topicToKey = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var n in names)
            {
                string topic = InboxTopicFor(n);
                topicToKey[topic] = InboxKeyFor(n);
                await session.WriteLock.WaitAsync(ct);
                try
                {
                    // SUBACK is not awaited; the read loop ignores packet types it does not
                    // handle.
                    await ssl.WriteAsync(MqttPacketHelper.BuildSubscribe(session.NextPacketId(), topic, 1), ct);
                    await ssl.FlushAsync(ct);
                }
                finally { session.WriteLock.Release(); }
            }

            // QoS 1 deliveries (the pings that trigger a pairing approval lag without it), plus PUBACKs
            // so fallen-back one-shot publishes from phones see the PC as delivered; keep-alive.
            session.Connected = true;
            // Runs only after Connected was set, which happens after CONNACK and every SUBSCRIBE,
            // so publishers and the broker count never see a half-ready session; it also resets
            // the backoff.
            onConnected();

            using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Pings every 39 s, under the 45 s keep-alive, writing only while its own stream is
            // still current; it ends with the read loop.
            var pingTask = Task.Run(async () =>
            {
                while (!pingCts.IsCancellationRequested)
                {
                    await Task.Delay(39000, pingCts.Token);
                    await session.WriteLock.WaitAsync(pingCts.Token);
                    try
                    {
                        if (ReferenceEquals(session.Ssl, ssl) && session.Connected)
                        {
                            await ssl.WriteAsync(MqttPacketHelper.PingReqPacket, pingCts.Token);
                            await ssl.FlushAsync(pingCts.Token);
                        }
                    }
                    finally { session.WriteLock.Release(); }
                }
            }, pingCts.Token);

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Waits for a whole packet; null means the broker closed cleanly and a
                    // disposed stream throws, both ending the session.
                    var packet = await MqttPacketHelper.ReadPacketAsync(ssl, ct);
                    if (packet == null) break;
                    int type = packet.Value.Type;
                    int flags = packet.Value.Flags;
                    var body = packet.Value.Body;
                    if (type == 0x03)
                    {
                        HandlePublish(session, ssl, body, flags, topicToKey);
                    }
                    else if (type == 0x04 && body.Length >= 2)
                    {
                        // The PUBACK body is the 16-bit big-endian packet id, e.g. 0x00 0x65 gives
                        // 101; ids no longer in the table (already timed out) are ignored.
                        int pid = (body[0] << 8) | body[1];
                        if (session.PendingPubAcks.TryRemove(pid, out var pending))
                            pending.TrySetResult(true);
                    }
                }
            }
            finally
            {
                // The ping task shares the stream, so it is stopped and awaited before
                // RunBrokerLoopAsync closes the session.
                pingCts.Cancel();
                try { await pingTask; } catch { }
            }
        }

        /// <summary>
        /// Parses a PUBLISH body: 2-byte topic length, topic, a 2-byte packet id when QoS is above
        /// 0, then the payload. Truncated bodies, unknown topics and empty payloads are dropped
        /// without an event.
        /// </summary>
        private void HandlePublish(
            BrokerSession session,
            SslStream ssl,
            byte[] body,
            int flags,
            Dictionary<string, byte[]> topicToKey)
        {
            if (body.Length < 2) return;
            // A body starting 0x00 0x0A means a 10-byte topic, so the packet id or payload starts
            // at offset 12.
            int topicLen = (body[0] << 8) | body[1];
            if (topicLen + 2 > body.Length) return;
            string topic = Encoding.UTF8.GetString(body, 2, topicLen);

            int pos = topicLen + 2;
            // QoS sits in bits 1 and 2 of the fixed-header flags: flags 0x2 gives QoS 1.
            int qos = (flags >> 1) & 0x03;
            if (qos > 0)
            {
                if (pos + 2 > body.Length) return;
                int packetId = (body[pos] << 8) | body[pos + 1];
                pos += 2;
                // QoS 1 from the other side: ack it (we subscribed at max QoS 1). A lost ack would have
                // the phone re-send and we'd double-deliver the same inbox ping.
                if (qos == 1)
                    session.SendPubAckAsync(ssl, packetId);
            }
            // Stops empty payloads here, before payload[0] is read below.
            if (pos >= body.Length) return;
            if (!topicToKey.TryGetValue(topic, out var key)) return;

            var payload = body.AsSpan(pos);
            // A first byte of 1 selects the binary envelope and DecryptBinary; any other first
            // byte is decoded as a UTF-8 text envelope.
            if (payload[0] == 1)
            {
                var raw = ChannelCrypto.DecryptBinary(payload, key);
                if (raw != null) _ = Task.Run(() => OnBinaryChunk?.Invoke(raw));
                return;
            }

            string envelope = Encoding.UTF8.GetString(payload);
            string plain = ChannelCrypto.Decrypt(envelope, key);
            // A null or empty decryption result is dropped without raising an event.
            if (string.IsNullOrEmpty(plain)) return;
            var signal = SignalMessage.FromJson(plain);
            // Signals carrying this peer's own id as FromId are dropped.
            if (signal == null || signal.FromId == _localPeerId) return;
            _ = Task.Run(() => OnInboxSignal?.Invoke(signal));
        }

        /// <summary>One-shot connect → CONNECT → QoS 1 PUBLISH → wait for PUBACK → disconnect.</summary>
        private static async Task<bool> PublishOneShotQos1Async(string host, int port, string topic, byte[] payloadBytes)
        {
            try
            {
                // One 6 s budget covers connect, TLS, CONNACK, PUBLISH and PUBACK together; the
                // inner 5 s applies to connect and handshake.
                using var cts = new CancellationTokenSource(6000);
                var (tcp, ssl) = await MqttPacketHelper.ConnectTlsAsync(host, port, 5000, cts.Token);
                using (tcp) using (ssl)
                {
                    // A different prefix and fresh random suffix keep this client id apart from
                    // any keep-alive session's id.
                    string cid = "awtxpc_" + Guid.NewGuid().ToString("N").Substring(0, 10);
                    await ssl.WriteAsync(MqttPacketHelper.BuildConnect(cid, 15), cts.Token);
                    await ssl.FlushAsync(cts.Token);
                    var ack = await MqttPacketHelper.ReadPacketAsync(ssl, cts.Token);
                    if (ack == null || ack.Value.Type != 0x02 || ack.Value.Body.Length < 2 || ack.Value.Body[1] != 0x00)
                        return false;
                    // Packet id 1 is enough on a fresh connection carrying a single publish.
                    await ssl.WriteAsync(MqttPacketHelper.BuildPublish(topic, payloadBytes, qos: 1, packetId: 1), cts.Token);
                    await ssl.FlushAsync(cts.Token);
                    // Wait for the broker's PUBACK before reporting delivered; the read is bounded by the
                    // 6s CancellationTokenSource.
                    var puback = await MqttPacketHelper.ReadPacketAsync(ssl, cts.Token);
                    if (puback == null || puback.Value.Type != 0x04)
                        return false;
                    // DISCONNECT is best-effort: the PUBACK already confirmed delivery, so a
                    // failure here still returns true.
                    try
                    {
                        await ssl.WriteAsync(MqttPacketHelper.DisconnectPacket, cts.Token);
                        await ssl.FlushAsync(cts.Token);
                    }
                    catch { }
                    return true;
                }
            }
            catch
            {
                // Any failure, timeout included, becomes false so the caller moves on to the next
                // broker.
                return false;
            }
        }

        private void NotifyBrokerCount()
        {
            // Counts across the current session list; called from both broker loops.
            int connected = _sessions.Count(s => s.Connected);
            OnConnectedBrokersChanged?.Invoke(connected);
        }

        public void Dispose()
        {
            StopListening();
            // Locks are disposed only after StopListening has cancelled the loops and closed the
            // streams.
            foreach (var s in _sessions) s.WriteLock.Dispose();
        }
    }
}
