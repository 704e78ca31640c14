/*
 * Joins an encrypted signaling channel over MQTT by running an independent reconnecting session
 * against each broker in the list. Connect derives a topic and key from the channel and
 * passphrase, then starts one loop per broker. Each loop does TLS connect, CONNECT/CONNACK,
 * SUBSCRIBE, then reads packets while a side task sends pings. Incoming PUBLISH payloads are
 * decrypted, filtered by sender and recipient, and deduplicated across brokers before
 * OnSignalReceived fires. Send encrypts once and writes the same packet to every broker that is
 * currently connected, with each connection's WriteLock keeping its writes from interleaving.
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
    /// MQTT client for the Channel feature.
    /// Minimal MQTT 3.1.1 implementation on top of raw TCP+TLS using MqttPacketHelper.
    /// Connects to all brokers in parallel and publishes to every connected one.
    /// Listens for PUBLISH packets; decrypts/dispatches SignalMessage.
    /// Send returns immediately if not connected (never blocks).
    /// </summary>
    public sealed class ChannelMqttClient : IDisposable
    {
        /// <summary>
        /// Every entry gets its own BrokerConn and loop, so with two brokers a message may arrive
        /// twice and is collapsed by _seenKeys.
        /// </summary>
        private static readonly (string Host, int Port)[] Brokers =
        {
            ("broker.emqx.io", 8883),
            ("broker.hivemq.com", 8883)
        };

        /// <summary>
        /// Sent in CONNECT; the ping task fires every 25 seconds so a ping lands inside this
        /// window.
        /// </summary>
        private const int KeepAliveSeconds = 30;

        private readonly string _localPeerId;

        public event Action<SignalMessage>? OnSignalReceived;
        public event Action<string, string?>? OnStateChanged;

        private List<BrokerConn> _conns;
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Maps a dedup key to the Environment.TickCount64 value when it was first seen; cleared on
        /// each Connect.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _seenKeys = new();

        // Set when Connect is called; sends are encrypted with this key.
        private string _currentTopic = "";
        private byte[]? _currentKey;

        /// <summary>
        /// Builds placeholder connection records so _conns is never null before the first Connect.
        /// </summary>
        public ChannelMqttClient(string localPeerId)
        {
            _localPeerId = localPeerId;
            _conns = Brokers.Select(b => new BrokerConn(b.Host, b.Port)).ToList();
        }

        /// <summary>
        /// Calling Connect again switches channels: the previous sessions are cancelled and closed
        /// before new ones start.
        /// </summary>
        public void Connect(string channel, string passphrase)
        {
            Disconnect();
            // Each Connect gets its own connection records, so loops of an earlier channel that are
            // still ending close only their own streams, never the new ones.
            _conns = Brokers.Select(b => new BrokerConn(b.Host, b.Port)).ToList();

            _currentTopic = ChannelCrypto.DeriveTopic(channel, passphrase);
            _currentKey = ChannelCrypto.DeriveKey(channel, passphrase);

            _seenKeys.Clear();
            // Kept in a local so each loop captures the token of this Connect, not whatever _cts
            // holds later.
            var cts = new CancellationTokenSource();
            _cts = cts;

            OnStateChanged?.Invoke("CONNECTING", Brokers[0].Host);

            foreach (var conn in _conns)
            {
                _ = Task.Run(() => RunBrokerLoopAsync(conn, _currentTopic, _currentKey!, cts.Token), cts.Token);
            }
        }

        public void Disconnect()
        {
            // The swap lets only one caller cancel and dispose a given source, even if Disconnect
            // runs concurrently or twice.
            var cts = Interlocked.Exchange(ref _cts, null);
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }

            // Close all connections
            foreach (var conn in _conns)
            {
                conn.CloseQuietly();
            }

            // Clearing the key and topic turns Send into a no-op until the next Connect.
            _currentTopic = "";
            _currentKey = null;

            OnStateChanged?.Invoke("DISCONNECTED", null);
        }

        /// <summary>Encrypt signal with current channel topic and publish. No-op if not connected.</summary>
        public void Send(SignalMessage message)
        {
            // Topic and key are read once into locals so a concurrent Disconnect cannot change
            // them halfway through this call.
            var key = _currentKey;
            var topic = _currentTopic;
            if (key == null || string.IsNullOrEmpty(topic)) return;

            var encrypted = ChannelCrypto.Encrypt(message.ToJson(), key);
            var pkt = MqttPacketHelper.BuildPublish(topic, Encoding.UTF8.GetBytes(encrypted), qos: 0);

            foreach (var conn in _conns)
            {
                if (!conn.Connected) continue;
                _ = Task.Run(async () => // fire-and-forget
                {
                    // The stream is captured before waiting on the lock; the check after the lock
                    // skips the write if a reconnect replaced the stream meanwhile.
                    var ssl = conn.Ssl;
                    if (ssl == null || !conn.Connected) return;
                    await conn.WriteLock.WaitAsync();
                    try
                    {
                        if (conn.Ssl == ssl && conn.Connected)
                        {
                            await ssl.WriteAsync(pkt);
                            await ssl.FlushAsync();
                        }
                    }
                    catch { conn.CloseQuietly(); }
                    finally { conn.WriteLock.Release(); }
                });
            }
        }

        // ---- per-broker loop ----

        private async Task RunBrokerLoopAsync(BrokerConn conn, string topic, byte[] key, CancellationToken ct)
        {
            // Retry delay: 1500 ms, then 3000, 6000, 12000, then capped at 15000 for consecutive
            // failed attempts; a successful handshake resets it.
            int backoffMs = 1500;

            while (!ct.IsCancellationRequested)
            {
                // Set only when the session got past SUBACK sending, so a session that connected
                // and later dropped retries at the base delay.
                bool didConnect = false;
                try
                {
                    await RunSessionAsync(conn, topic, key, () =>
                    {
                        didConnect = true;
                        backoffMs = 1500;
                        UpdateAggregateState();
                    }, ct);
                }
                catch
                {
                    // Fall through to reconnect
                }
                finally
                {
                    // Runs whether the session ended normally, threw, or was cancelled, so
                    // Connected is false and the sockets are released before waiting.
                    conn.CloseQuietly();
                    UpdateAggregateState();
                }

                if (ct.IsCancellationRequested) break;

                try
                {
                    await Task.Delay(backoffMs, ct);
                }
                catch { break; }

                // Doubling happens after the wait, so the first retry after a failure still waits
                // the current value.
                if (!didConnect)
                    backoffMs = Math.Min(backoffMs * 2, 15000);
            }
        }

        private async Task RunSessionAsync(
            BrokerConn conn,
            string topic,
            byte[] key,
            Action onConnected,
            CancellationToken ct)
        {
            // The new streams are published on the record right away so Send and CloseQuietly can
            // see them.
            var (tcp, ssl) = await MqttPacketHelper.ConnectTlsAsync(conn.Host, conn.Port, timeoutMs: 8000, ct);
            conn.Tcp = tcp;
            conn.Ssl = ssl;

            // A fresh client id per session, "awpc_" plus the first 14 hex digits of a new Guid.
            var clientId = "awpc_" + Guid.NewGuid().ToString("N")[..14];

            // Send CONNECT
            var connectPkt = MqttPacketHelper.BuildConnect(clientId, KeepAliveSeconds);
            await conn.WriteLock.WaitAsync(ct);
            try
            {
                await ssl.WriteAsync(connectPkt, ct);
                await ssl.FlushAsync(ct);
            }
            finally { conn.WriteLock.Release(); }

            // Read CONNACK and check return code (byte 1 of body: [sessionPresent, returnCode])
            var connackResult = await MqttPacketHelper.ReadPacketAsync(ssl, ct);
            // Rejects anything other than a CONNACK (type 2) whose return code byte is zero, which
            // ends the session and triggers a retry.
            if (connackResult == null || connackResult.Value.Type != 2 ||
                connackResult.Value.Body.Length < 2 || connackResult.Value.Body[1] != 0)
                throw new IOException("Channel CONNACK rejected on " + conn.Host);

            // SUBSCRIBE
            var subPkt = MqttPacketHelper.BuildSubscribe(conn.NextPacketId(), topic, qos: 0);
            await conn.WriteLock.WaitAsync(ct);
            try
            {
                await ssl.WriteAsync(subPkt, ct);
                await ssl.FlushAsync(ct);
            }
            finally { conn.WriteLock.Release(); }

            // Marked connected after SUBSCRIBE is written, without waiting for SUBACK, which the
            // read loop ignores.
            conn.Connected = true;
            onConnected();

            // Ping task to keep connection alive
            using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Pings go through the same write lock as Send, so a PINGREQ never splits another
            // packet on the stream.
            var pingTask = Task.Run(async () =>
            {
                while (!pingCts.IsCancellationRequested)
                {
                    await Task.Delay(25000, pingCts.Token);
                    await conn.WriteLock.WaitAsync(pingCts.Token);
                    try
                    {
                        if (conn.Ssl == ssl && conn.Connected)
                        {
                            await ssl.WriteAsync(MqttPacketHelper.PingReqPacket, pingCts.Token);
                            await ssl.FlushAsync(pingCts.Token);
                        }
                    }
                    finally { conn.WriteLock.Release(); }
                }
            }, pingCts.Token);

            // Read loop
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var packet = await MqttPacketHelper.ReadPacketAsync(ssl, ct);
                    // A null packet ends the session normally; the broker loop then closes the
                    // connection and retries.
                    if (packet == null) break;

                    switch (packet.Value.Type)
                    {
                        case 3: // PUBLISH
                            HandlePublish(packet.Value.Body, packet.Value.Flags, topic, key);
                            break;
                        // SUBACK (9), PINGRESP (13) and others: ignore
                    }
                }
            }
            finally
            {
                // The ping task is stopped and awaited so it never writes after the session
                // returns; its cancellation exception is swallowed.
                pingCts.Cancel();
                try { await pingTask; } catch { }
            }
        }

        /// <summary>
        /// Body layout is a two-byte big-endian topic length, the topic, a packet id only when QoS
        /// is above zero, then the payload.
        /// </summary>
        private void HandlePublish(byte[] body, int flags, string expectedTopic, byte[] key)
        {
            if (body.Length < 2) return;

            // For bytes 0x00 0x05 the topic length is 5, so the topic occupies bytes 2 to 6 and
            // the payload starts at offset 7.
            int topicLen = (body[0] << 8) | body[1];
            if (topicLen + 2 > body.Length) return;

            string pubTopic = Encoding.UTF8.GetString(body, 2, topicLen);
            if (pubTopic != expectedTopic) return;

            int off = topicLen + 2;
            // QoS sits in bits 1 and 2 of the fixed-header flags; flags 0x02 give QoS 1 and move
            // the payload start two bytes later.
            int qos = (flags >> 1) & 0x03;
            if (qos > 0) off += 2; // Skip packet-id (shouldn't occur since we publish QoS 0)

            // An empty payload is dropped along with a truncated one.
            if (off >= body.Length) return;

            var payload = Encoding.UTF8.GetString(body, off, body.Length - off);
            var plaintext = ChannelCrypto.Decrypt(payload, key);
            // Decrypt results that are null or empty, such as data encrypted under another key,
            // are dropped silently.
            if (string.IsNullOrEmpty(plaintext)) return;

            var msg = SignalMessage.FromJson(plaintext);
            if (msg == null) return;

            if (msg.FromId == _localPeerId) return; // Skip self
            // An empty ToId counts as addressed to everyone in the channel.
            if (!string.IsNullOrEmpty(msg.ToId) && msg.ToId != _localPeerId) return;

            string dedupKey = BuildDedupKey(msg);
            long now = Environment.TickCount64;
            // The first copy wins; the same message arriving from the second broker finds its key
            // already present and is dropped.
            if (!_seenKeys.TryAdd(dedupKey, now)) return; // Duplicate

            // Trimming runs only past 1200 entries and removes only keys older than 60 seconds, so
            // the count can stay above 1200.
            if (_seenKeys.Count > 1200)
            {
                // Trim oldest entries
                foreach (var kv in _seenKeys)
                {
                    if (now - kv.Value > 60000)
                        _seenKeys.TryRemove(kv.Key, out _);
                }
            }

            OnSignalReceived?.Invoke(msg);
        }

        private static string BuildDedupKey(SignalMessage s)
        {
            // ICE candidates carry no timestamp here, so the candidate fields themselves identify
            // a repeat.
            if (s.Type == "ICE")
                return $"ICE:{s.FromId}:{s.Candidate}:{s.SdpMid}:{s.SdpMLineIndex}";
            // OFFER/ANSWER carry createdAt so an intentional retry isn't deduped;
            // the same JSON arriving via several brokers IS collapsed.
            if (s.Type == "OFFER" || s.Type == "ANSWER")
                return $"{s.Type}:{s.FromId}:{s.Timestamp}:{s.Sdp?.Length ?? 0}";
            // Including IsTransmitting keeps a start and a stop with the same timestamp from
            // collapsing into one.
            if (s.Type == "PTT")
                return $"PTT:{s.FromId}:{s.IsTransmitting}:{s.Timestamp}";
            // Other types use a hash of Text, so two messages with equal timestamp but different
            // text stay distinct.
            return $"{s.Type}:{s.FromId}:{s.Timestamp}:{s.Text?.GetHashCode() ?? 0}";
        }

        private void UpdateAggregateState()
        {
            // A null source means Disconnect has run, so late callbacks from ending loops report
            // DISCONNECTED instead of CONNECTING.
            if (_cts == null)
            {
                OnStateChanged?.Invoke("DISCONNECTED", null);
                return;
            }

            // With both brokers up this reports "broker.emqx.io + broker.hivemq.com".
            var connected = _conns.Where(c => c.Connected).Select(c => c.Host).ToList();
            if (connected.Count > 0)
                OnStateChanged?.Invoke("CONNECTED", string.Join(" + ", connected));
            else
                OnStateChanged?.Invoke("CONNECTING", Brokers[0].Host);
        }

        public void Dispose()
        {
            Disconnect();
            // Locks are disposed only after Disconnect has cancelled the loops that use them.
            foreach (var conn in _conns) conn.WriteLock.Dispose();
        }

        // ---- internal connection record ----

        private sealed class BrokerConn
        {
            public readonly string Host;
            public readonly int Port;
            public TcpClient? Tcp;
            public SslStream? Ssl;
            /// <summary>
            /// Volatile because Send, the broker loop and the ping task read it from different
            /// threads.
            /// </summary>
            public volatile bool Connected;
            public readonly SemaphoreSlim WriteLock = new(1, 1);
            public int PacketId = 1;

            public BrokerConn(string host, int port) { Host = host; Port = port; }

            /// <summary>
            /// The counter starts at 1, so the first id returned is 3; the modulo keeps ids within
            /// 1 to 60000.
            /// </summary>
            public int NextPacketId() => (Interlocked.Increment(ref PacketId) % 60000) + 1;

            public void CloseQuietly()
            {
                Connected = false;
                // Swapping the fields out means each stream is disposed once even when Send's
                // failure path and the broker loop close concurrently.
                var s = Interlocked.Exchange(ref Ssl, null);
                var t = Interlocked.Exchange(ref Tcp, null);
                try { s?.Dispose(); } catch { }
                try { t?.Dispose(); } catch { }
            }
        }
    }
}
