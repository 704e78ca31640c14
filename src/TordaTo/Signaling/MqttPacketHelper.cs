/*
 * Builds and parses the MQTT 3.1.1 packets the inbox client needs, and opens TLS connections to a
 * broker. Every packet is a fixed-header byte (type in the high nibble, flags in the low), a
 * variable-length remaining length, then a body; each builder assembles the body first so its
 * length is known before the header is written. ReadPacketAsync undoes this framing for any packet
 * type and leaves interpretation to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TordaTo.Signaling
{
    public static class MqttPacketHelper
    {
        /// <summary>Non-blocking TLS connect: resolved IPv4 first, cancels instead of hanging if dead.</summary>
        public static async Task<(TcpClient Tcp, SslStream Ssl)> ConnectTlsAsync(string host, int port, int timeoutMs, CancellationToken ct)
        {
            // IPv4 addresses sort before IPv6 and each is tried in turn; a failure disposes that
            // socket and moves on, and the last error is rethrown if none works.
            var addrs = (await Dns.GetHostAddressesAsync(host, ct))
                .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .ToArray();
            Exception? last = null;
            foreach (var addr in addrs)
            {
                var tcp = new TcpClient(addr.AddressFamily) { NoDelay = true };
                try
                {
                    // A fresh timeout per address, also ended by the caller's token, covering both
                    // TCP connect and TLS handshake.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(timeoutMs);
                    await tcp.ConnectAsync(addr, port, cts.Token);
                    var ssl = new SslStream(tcp.GetStream(), false);
                    // TargetHost sends the broker's name for SNI and certificate name checking;
                    // with no validation callback supplied, the default checks apply.
                    var opts = new SslClientAuthenticationOptions { TargetHost = host };
                    await ssl.AuthenticateAsClientAsync(opts, cts.Token);
                    return (tcp, ssl);
                }
                catch (Exception ex)
                {
                    last = ex;
                    try { tcp.Dispose(); } catch { }
                }
            }
            throw last ?? new IOException($"Could not connect to {host}:{port}");
        }

        public static byte[] BuildConnect(string clientId, int keepAliveSeconds)
        {
            using var vh = new MemoryStream();
            WriteStr(vh, "MQTT");
            // Protocol level 4 is MQTT 3.1.1.
            vh.WriteByte(0x04);
            vh.WriteByte(0x02); // clean session
            // Keep-alive as 16-bit big-endian seconds: 45 becomes 0x00 0x2D.
            vh.WriteByte((byte)((keepAliveSeconds >> 8) & 0xff));
            vh.WriteByte((byte)(keepAliveSeconds & 0xff));
            WriteStr(vh, clientId);
            var vhBytes = vh.ToArray();

            // Capacity is the body plus one header byte and at most four remaining-length bytes.
            using var pkt = new MemoryStream(vhBytes.Length + 5);
            // 0x10 is CONNECT with no flags.
            pkt.WriteByte(0x10);
            WriteRemainingLength(pkt, vhBytes.Length);
            pkt.Write(vhBytes, 0, vhBytes.Length);
            return pkt.ToArray();
        }

        /// <summary>SUBSCRIBE at QoS 1 so the broker delivers our inbox topic's messages at QoS 1.</summary>
        public static byte[] BuildSubscribe(int packetId, string topic, int qos = 1)
        {
            using var body = new MemoryStream();
            body.WriteByte((byte)((packetId >> 8) & 0xff));
            body.WriteByte((byte)(packetId & 0xff));
            WriteStr(body, topic);
            body.WriteByte((byte)(qos & 0x03));
            var bodyBytes = body.ToArray();

            using var pkt = new MemoryStream(bodyBytes.Length + 5);
            // SUBSCRIBE is type 8, and MQTT requires its flag bits to be 0010, giving 0x82.
            pkt.WriteByte(0x82);
            WriteRemainingLength(pkt, bodyBytes.Length);
            pkt.Write(bodyBytes, 0, bodyBytes.Length);
            return pkt.ToArray();
        }

        /// <summary>PUBLISH. QoS 1 is mandatory for signaling delivery; QoS 0 is fire-and-forget.</summary>
        public static byte[] BuildPublish(string topic, byte[] payload, int qos = 0, int packetId = 0)
        {
            using var vh = new MemoryStream(topic.Length + payload.Length + 8);
            WriteStr(vh, topic);
            // Only QoS 1 and 2 carry a packet id; QoS 0 has none.
            if (qos > 0)
            {
                vh.WriteByte((byte)((packetId >> 8) & 0xff));
                vh.WriteByte((byte)(packetId & 0xff));
            }
            vh.Write(payload, 0, payload.Length);
            var vhBytes = vh.ToArray();

            using var pkt = new MemoryStream(vhBytes.Length + 5);
            // Type 3 with QoS in bits 1 and 2: QoS 1 gives 0x32, QoS 0 gives 0x30.
            pkt.WriteByte((byte)(0x30 | ((qos & 0x03) << 1)));
            WriteRemainingLength(pkt, vhBytes.Length);
            pkt.Write(vhBytes, 0, vhBytes.Length);
            return pkt.ToArray();
        }

        public static byte[] BuildPubAck(int packetId)
        {
            // PUBACK is type 4 with a fixed remaining length of 2 holding the big-endian packet
            // id.
            return new byte[] { 0x40, 0x02, (byte)((packetId >> 8) & 0xff), (byte)(packetId & 0xff) };
        }

        /// <summary>
        /// PINGREQ (type 12) and DISCONNECT (type 14), both with empty bodies.
        /// </summary>
        public static readonly byte[] PingReqPacket = { 0xC0, 0x00 };
        public static readonly byte[] DisconnectPacket = { 0xE0, 0x00 };

        /// <summary>
        /// Returns null only for EOF before the first header byte; EOF later throws, so null always
        /// means a close between packets.
        /// </summary>
        public static async Task<(int Type, int Flags, byte[] Body)?> ReadPacketAsync(Stream stream, CancellationToken ct)
        {
            byte[] hBuf = new byte[1];
            int read = await stream.ReadAsync(hBuf.AsMemory(0, 1), ct);
            if (read == 0) return null;
            int header = hBuf[0];
            int type = (header >> 4) & 0x0f;
            int flags = header & 0x0f;
            int remaining = await ReadRemainingLengthAsync(stream, ct);
            byte[] body = remaining > 0 ? new byte[remaining] : Array.Empty<byte>();
            if (remaining > 0)
                await ReadExactAsync(stream, body, ct);
            return (type, flags, body);
        }

        private static async Task<int> ReadRemainingLengthAsync(Stream stream, CancellationToken ct)
        {
            int multiplier = 1;
            int value = 0;
            int count = 0;
            byte[] b = new byte[1];
            do
            {
                // The remaining length is at most four bytes; a fifth continuation byte is
                // rejected instead of overflowing.
                if (count == 4) throw new InvalidDataException("MQTT remaining length exceeds 4 bytes");
                int n = await stream.ReadAsync(b.AsMemory(0, 1), ct);
                if (n == 0) throw new EndOfStreamException("MQTT stream closed during remaining length");
                // Little-endian base 128: bytes 0xC1 0x02 give 65 + 2 × 128 = 321.
                value += (b[0] & 127) * multiplier;
                multiplier *= 128;
                count++;
            } while ((b[0] & 0x80) != 0);
            return value;
        }

        /// <summary>
        /// A stream read may return fewer bytes than asked for, so this loops until the buffer is
        /// full.
        /// </summary>
        private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct);
                if (n == 0) throw new EndOfStreamException("MQTT stream closed mid-packet");
                offset += n;
            }
        }

        private static void WriteStr(Stream s, string text)
        {
            // The length prefix counts UTF-8 bytes, not characters, and is big-endian.
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.WriteByte((byte)((b.Length >> 8) & 0xff));
            s.WriteByte((byte)(b.Length & 0xff));
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Encodes 321 as 321 % 128 = 65 with the continuation bit set (0xC1), then 2 (0x02).
        /// </summary>
        private static void WriteRemainingLength(Stream s, int length)
        {
            int x = length;
            do
            {
                int digit = x % 128;
                x /= 128;
                if (x > 0) digit |= 0x80;
                s.WriteByte((byte)digit);
            } while (x > 0);
        }
    }
}
