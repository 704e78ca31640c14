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
using TordaTo.Signaling;

namespace App.Push
{
    // Relays encrypted signaling messages through TLS relay endpoints, reconnecting with backoff.
    public sealed class RelayClient : IDisposable
    {
        private static readonly (string Host, int Port)[] Targets =
        {
            ("relay.example", 8883),
            ("relay.example", 8883)
        };

        private const int IdleTimeoutSeconds = 30;

        private readonly string _myDeviceId;
        private List<Endpoint> _endpoints;
        private CancellationTokenSource? _cts;
        private byte[]? _backhaulKey;
        private string _room = TextCodec.DefaultRoom;
        private readonly ConcurrentDictionary<string, long> _recently = new();
        private Action<string, string?>? _onStatus;
        private Action<SignalMessage>? _onMessage;

        public event Action<SignalMessage>? OnMessage
        {
            add { _onMessage += value; }
            remove { _onMessage -= value; }
        }

        public event Action<string, string?>? OnStatus
        {
            add { _onStatus += value; }
            remove { _onStatus -= value; }
        }

        private sealed class Endpoint
        {
            public readonly string host;
            public readonly int port;
            public readonly SemaphoreSlim writeLock = new(1, 1);
            public TcpClient? tcpClient;
            public SslStream? sslStream;
            public volatile bool isConnected;
            public int sequence = 1;

            public Endpoint(string host, int port)
            {
                this.host = host;
                this.port = port;
            }

            /// <summary>
            /// Interlocked.Increment returns the new value, so the first call yields 3. Results
            /// stay in 1..60000 while the counter is non-negative: 59999 gives 60000, and 60000
            /// gives 1.
            /// </summary>
            public int NextSequence() => Interlocked.Increment(ref sequence) % 60000 + 1;

            public void Close()
            {
                isConnected = false;
                // Exchange lets each stream be disposed at most once even if Close runs
                // concurrently. isConnected is cleared first so senders skip this endpoint.
                var ssl = Interlocked.Exchange(ref sslStream, null);
                var tcp = Interlocked.Exchange(ref tcpClient, null);
                try { ssl?.Dispose(); } catch { }
                try { tcp?.Dispose(); } catch { }
            }
        }

        public RelayClient(string myDeviceId)
        {
            _myDeviceId = myDeviceId;
            _endpoints = Targets.Select(t => new Endpoint(t.Host, t.Port)).ToList();
        }

        public void Connect(string pin, string room)
        {
            Disconnect();
            // Fresh endpoints, so receive loops of the earlier session that are still unwinding
            // close only their own streams.
            _endpoints = Targets.Select(t => new Endpoint(t.Host, t.Port)).ToList();
            _room = TextCodec.DeriveBackhaulRoom(pin, room);
            _backhaulKey = TextCodec.DeriveBackhaulKeyFromPin(pin, room);
            _recently.Clear();
            var cts = new CancellationTokenSource();
            _cts = cts;
            _onStatus?.Invoke("Backhaul: Connecting…", Targets[0].Host);

            foreach (var ep in _endpoints)
                _ = Task.Run(() => ReceiveLoopAsync(ep, _room, _backhaulKey!, cts.Token), cts.Token);
        }

        public void Disconnect()
        {
            var cts = Interlocked.Exchange(ref _cts, null);
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }
            foreach (var ep in _endpoints)
                ep.Close();
            _room = TextCodec.DefaultRoom;
            _backhaulKey = null;
            _onStatus?.Invoke("Backhaul: Idle", null);
        }

        public void Send(SignalMessage message)
        {
            // Take snapshots so a concurrent Disconnect cannot null the key between the check and
            // its use.
            var key = _backhaulKey;
            var room = _room;
            if (key == null || string.IsNullOrEmpty(room)) return;
            var json = message.ToJson();
            var encrypted = TextCodec.Encrypt(json, key);
            var payload = WireCodec.EncodeFrame(room, Encoding.UTF8.GetBytes(encrypted), 0, 0);
            // The message is encrypted once, and the same array goes to every connected endpoint.
            // If none is connected, the message is dropped, not queued.
            foreach (var ep in _endpoints)
            {
                if (!ep.isConnected) continue;
                _ = Task.Run(() => TrySendAsync(ep, payload));
            }
        }

        private async Task ReceiveLoopAsync(Endpoint ep, string room, byte[] key, CancellationToken token)
        {
            // Backoff doubles after each attempt that never came up: 600, 1200, 2400, 4800, 9600,
            // then a cap of 15000 ms. A session that came up resets it to 600.
            var backoff = 600;
            while (!token.IsCancellationRequested)
            {
                var connected = false;
                try
                {
                    await ConnectSessionAsync(ep, room, key, () =>
                    {
                        connected = true;
                        backoff = 600;
                        EmitStatusForReady();
                    }, token);
                }
                catch
                {
                }
                finally
                {
                    // Close before reporting so the status no longer counts this endpoint. This
                    // also releases the stream after any failure.
                    ep.Close();
                    EmitStatusForReady();
                }
                if (token.IsCancellationRequested) break;
                try
                {
                    await Task.Delay(backoff, token);
                }
                catch
                {
                    break;
                }
                if (!connected)
                    backoff = Math.Min(backoff * 2, 15000);
            }
        }

        private async Task ConnectSessionAsync(Endpoint ep, string room, byte[] key, Action onConnected, CancellationToken token)
        {
            var (client, ssl) = await WireCodec.ConnectAsync(ep.host, ep.port, 5000, token);
            try { client.NoDelay = true; } catch { }
            // These are stored before the handshake so that Disconnect can close a connection that
            // is still handshaking.
            ep.tcpClient = client;
            ep.sslStream = ssl;

            var nonce = "NP_" + Guid.NewGuid().ToString("N").Substring(0, 14);
            var handshakeBytes = WireCodec.EncodeHandshake(nonce, IdleTimeoutSeconds);
            // All writes on an endpoint take writeLock, so the handshake, pings and Send never
            // interleave bytes on the TLS stream.
            await ep.writeLock.WaitAsync(token);
            try
            {
                await ssl.WriteAsync(handshakeBytes, token);
                await ssl.FlushAsync(token);
            }
            finally
            {
                ep.writeLock.Release();
            }

            var hello = await WireCodec.ReadFrameAsync(ssl, token);
            // The relay must answer with a type 2 frame whose second payload byte is 0. Anything
            // else throws, and the loop retries after the backoff.
            if (hello == null || hello.Value.Type != 2 || hello.Value.Payload.Length < 2 || hello.Value.Payload[1] != 0)
                throw new IOException("Relay hello failed: " + ep.host);

            var roomFrame = WireCodec.EncodeAddressedFrame(ep.NextSequence(), room, 0);
            await ep.writeLock.WaitAsync(token);
            try
            {
                await ssl.WriteAsync(roomFrame, token);
                await ssl.FlushAsync(token);
            }
            finally
            {
                ep.writeLock.Release();
            }

            // This is set only after the room frame is written, so Send never writes to a session
            // that has not yet joined the room.
            ep.isConnected = true;
            var reported = 0;
            Action markUp = () =>
            {
                if (Interlocked.Exchange(ref reported, 1) == 0 && ep.isConnected)
                    onConnected();
            };
            // The session is reported up once: on the first type 9 or type 3 frame, or after 260
            // ms, whichever comes first. The flag stops onConnected firing twice, and the
            // continuation is skipped if the token is cancelled.
            _ = Task.Delay(260, token).ContinueWith(_ => markUp(), TaskContinuationOptions.OnlyOnRanToCompletion);
            using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var pingTask = Task.Run(async () =>
            {
                while (!pingCts.IsCancellationRequested)
                {
                    await Task.Delay(25_000, pingCts.Token);
                    await ep.writeLock.WaitAsync(pingCts.Token);
                    try
                    {
                        // Only ping the stream this session opened, since after a reconnect
                        // ep.sslStream refers to another stream.
                        if (ep.sslStream == ssl && ep.isConnected)
                        {
                            await ssl.WriteAsync(WireCodec.PrefixC0, pingCts.Token);
                            await ssl.FlushAsync(pingCts.Token);
                        }
                    }
                    finally
                    {
                        ep.writeLock.Release();
                    }
                }
            }, pingCts.Token);

            try
            {
                while (!token.IsCancellationRequested)
                {
                    var fr = await WireCodec.ReadFrameAsync(ssl, token);
                    if (fr == null) break;
                    if (fr.Value.Type == 9) markUp();
                    else if (fr.Value.Type == 3)
                    {
                        markUp();
                        HandleInbound(fr.Value.Payload, fr.Value.StreamId, room, key);
                    }
                }
            }
            finally
            {
                // Stop and await the ping task so it cannot write after the session ends. Its
                // cancellation exception is swallowed.
                pingCts.Cancel();
                try
                {
                    await pingTask;
                }
                catch
                {
                }
            }
        }

        private async Task TrySendAsync(Endpoint ep, byte[] payload)
        {
            var ssl = ep.sslStream;
            if (ssl != null && ep.isConnected)
            {
                await ep.writeLock.WaitAsync();
                try
                {
                    // Check again under the lock, because the endpoint may have closed or
                    // reconnected since the unlocked check. The payload must never reach a newer
                    // session's stream.
                    if (ssl == ep.sslStream && ep.isConnected)
                    {
                        await ssl.WriteAsync(payload);
                        await ssl.FlushAsync();
                    }
                }
                catch
                {
                    // Closing disposes the stream the receive loop reads from, which ends that
                    // session and leads to a reconnect.
                    ep.Close();
                }
                finally
                {
                    ep.writeLock.Release();
                }
            }
        }

        private void HandleInbound(byte[] payload, int streamId, string expectedRoom, byte[] backhaulKey)
        {
            if (payload.Length < 2) return;
            // Payload layout: a 2-byte big-endian room length, the room name in UTF-8, two more
            // bytes when bits 1–2 of streamId are nonzero, then the encrypted text. Example: bytes
            // 00 05, a 5-byte room and streamId 2 give offset 2 + 5 + 2 = 9.
            var roomLength = (payload[0] << 8) | payload[1];
            if (roomLength + 2 > payload.Length) return;
            if (Encoding.UTF8.GetString(payload, 2, roomLength) != expectedRoom) return;
            var textOffset = 2 + roomLength;
            if (((streamId >> 1) & 3) > 0) textOffset += 2;
            // At least one byte of ciphertext must follow the header, or the frame is ignored.
            if (textOffset >= payload.Length) return;
            var text = TextCodec.Decrypt(Encoding.UTF8.GetString(payload, textOffset, payload.Length - textOffset), backhaulKey);
            if (string.IsNullOrEmpty(text)) return;
            var message = SignalMessage.FromJson(text);
            if (message == null) return;
            // Own messages and messages addressed to another device are dropped. A message with no
            // ToId goes to every device.
            if (message.FromId == _myDeviceId) return;
            if (!string.IsNullOrEmpty(message.ToId) && message.ToId != _myDeviceId) return;
            var key = MessageFingerprint(message);
            var now = Environment.TickCount64;
            // TryAdd fails for a fingerprint already seen, so a message that arrives over both
            // endpoints is delivered once.
            if (!_recently.TryAdd(key, now)) return;
            // Pruning runs only above 1200 entries and removes only entries older than 60 s, so
            // the map can stay above 1200 under heavy traffic.
            if (_recently.Count > 1200)
            {
                foreach (var kv in _recently)
                {
                    if (now - kv.Value > 60000)
                    {
                        _recently.TryRemove(kv.Key, out _);
                    }
                }
            }
            _onMessage?.Invoke(message);
        }

        private static string MessageFingerprint(SignalMessage msg)
        {
            if (msg.Type == SignalMessageType.Live) return $"c:{msg.FromId}:{msg.Candidate}:{msg.SdpMid}:{msg.SdpMLineIndex}";
            // Offers and answers are keyed by SDP length, not by content.
            if (msg.Type is SignalMessageType.Offer or SignalMessageType.Answer) return $"{msg.Type}:{msg.FromId}:{msg.Timestamp}:{msg.Sdp?.Length ?? 0}";
            if (msg.Type == SignalMessageType.PresenceChange) return $"p:{msg.FromId}:{msg.IsTransmitting}:{msg.Timestamp}";
            // string.GetHashCode varies between processes but is stable within one, and this map
            // lives for one process only.
            return $"{msg.Type}:{msg.FromId}:{msg.Timestamp}:{msg.Text?.GetHashCode() ?? 0}";
        }

        private void EmitStatusForReady()
        {
            // A null _cts means Disconnect has run, so late callbacks from ending loops report
            // Idle.
            if (_cts == null)
            {
                _onStatus?.Invoke("Backhaul: Idle", null);
                return;
            }
            var parts = _endpoints.Where(x => x.isConnected).Select(x => x.host).ToList();
            if (parts.Count > 0)
                _onStatus?.Invoke("Backhaul: Connected", string.Join(", ", parts));
            else
                _onStatus?.Invoke("Backhaul: Connecting…", Targets[0].Host);
        }

        public void Dispose()
        {
            Disconnect();
            foreach (var ep in _endpoints)
                ep.writeLock.Dispose();
        }
    }
}
