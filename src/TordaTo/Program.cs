/*
 * Starts the desktop app as a single instance or, when the first argument is --self-test, runs a
 * protocol check and returns its result as the exit code. The self-test runs in a fixed order:
 * fixed topic derivation values, an encrypt/decrypt round trip, binary chunk encode/decode, an
 * ECDSA-signed entitlement token, then live inbox and channel exchanges between pairs of clients.
 * The first failing step throws, and the catch writes the log so far plus the error to a temp file
 * and returns 1. A full pass writes PASS_ALL and returns 0.
 */
using App.Push;
using TordaTo.Crypto;
using TordaTo.Signaling;
using TordaTo.Storage;
using System.Text;
using System.Text.Json;

namespace TordaTo
{
    static class Program
    {
        /// <summary>
        /// Held for the whole process so its name stays claimed while the main window runs.
        /// </summary>
        private static Mutex? _singleInstanceMutex;

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The self-test branch comes before the mutex, so it can run while a normal instance
            // is open, and it never shows a window.
            if (args.Length > 0 && args[0] == "--self-test")
            {
                return RunProtocolSelfTestAsync().GetAwaiter().GetResult();
            }

            // The mutex is created already owned; isNewInstance is false when the name exists. The
            // Local\ prefix limits the check to the current sign-in session.
            _singleInstanceMutex = new Mutex(true, "Local\\TordaTo_SingleInstance_Mutex_v1", out bool isNewInstance);
            if (!isNewInstance)
            {
                // A second launch only shows this notice and exits with code 0.
                MessageBox.Show("BrireDex PC is already running (check your Windows system tray).", "BrireDex PC", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
            // Keeps the mutex referenced until the message loop returns.
            GC.KeepAlive(_singleInstanceMutex);
            return 0;
        }

        private static async Task<int> RunProtocolSelfTestAsync()
        {
            // The same file path is used on every run and overwritten, on both pass and failure.
            string logPath = Path.Combine(Path.GetTempPath(), "tordato_selftest.txt");
            var sb = new StringBuilder();
            try
            {
                string t1 = ChannelCrypto.DeriveTopic("144.200", "");
                string t2 = ChannelCrypto.DeriveTopic("inbox:static-47", "briredex-global-ping");
                string t3 = ChannelCrypto.DeriveTopic("official-releases", "briredex-ld-publisher-v1");
                sb.AppendLine($"t1={t1}");
                sb.AppendLine($"t2={t2}");
                sb.AppendLine($"t3={t3}");
                // Each derived topic must equal a fixed expected string, so any change to the
                // derivation fails the run.
                if (t1 != "briredex/p2p/v1/7cda66d78cc0d6c4cb129a02") throw new Exception("t1 mismatch");
                if (t2 != "briredex/p2p/v1/403b1d97bb5eff13865df034") throw new Exception("t2 mismatch");
                if (t3 != "briredex/p2p/v1/dd3f307072e1ea04fadd7fd0") throw new Exception("t3 mismatch");

                byte[] k = ChannelCrypto.DeriveKey("144.200", "");
                string str = "{\"t\":\"HELLO\",\"from\":\"pc1\",\"cs\":\"BASE-01\"}";
                // Round-trips the JSON text through encryption and decryption with a key derived
                // from the same inputs as t1. The result must match the original exactly.
                string rt = ChannelCrypto.Decrypt(ChannelCrypto.Encrypt(str, k), k);
                sb.AppendLine($"aes_str={rt}");
                if (rt != str) throw new Exception("AES string mismatch");

                byte[] awdm = LocalDataStore.EncodeCommsBinaryChunk("fid-123", 0, 1, LocalDataStore.CommsChunkSize, "peerA", "BASE-01", "base01", Encoding.UTF8.GetBytes("hello-mobile"));
                var dec = LocalDataStore.DecodeCommsBinaryChunk(awdm);
                // A null result means the chunk could not be decoded. The encoded bytes are reused
                // below for the live binary send.
                if (dec == null) throw new Exception("AWDM decode failed");
                if (Encoding.UTF8.GetString(dec.Value.data) != "hello-mobile") throw new Exception("AWDM payload mismatch");

                // Entitlement: generate ECDSA key, sign an OC1 token the exact way LicenseClient.VerifyToken expects, verify it.
                using (var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256))
                {
                    string pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
                    long issuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // iat is in Unix milliseconds, so adding 86,400,000 puts exp and mtd 24 hours
                    // later.
                    string payloadJson = JsonSerializer.Serialize(new {
                        v = 1, plan = "BUSINESS", tier = "corp_unit", lk = "BRIREDEX-BIZ-TEST-0001", seats = 25,
                        iat = issuedAt, exp = issuedAt + 86400000L, mtd = issuedAt + 86400000L });
                    string part = "OC1." + LicenseClient.EncodeBase64Url(Encoding.UTF8.GetBytes(payloadJson));
                    // The signature covers the exact "OC1.<payload>" text. IEEE P1363 format gives
                    // a fixed 64-byte r||s for P-256 rather than DER.
                    byte[] sig = key.SignData(Encoding.UTF8.GetBytes(part), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                    string token = part + "." + LicenseClient.EncodeBase64Url(sig);

                    var ent = LicenseClient.VerifyToken(token, pub) ?? throw new Exception("ECDSA entitlement verify failed");
                    if (ent.Plan != "BUSINESS" || ent.Seats != 25) throw new Exception("Entitlement payload mismatch");
                    // The test requires that verifying with no public key returns null instead of
                    // an entitlement.
                    if (LicenseClient.VerifyToken(token, null) != null) throw new Exception("Wrong-key entitlement unexpectedly accepted");
                    sb.AppendLine("entitlement_ecdsa_ok=true");
                }

                // A random 8-hex suffix keeps each run's inbox separate from other runs.
                string testInbox = "awpc_st_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                using var rx = new GlobalInboxClient("peer_rx");
                using var tx = new GlobalInboxClient("peer_tx");
                var gotSig = new TaskCompletionSource<string>();
                var gotBin = new TaskCompletionSource<int>();
                // TrySetResult means only the first message sets the result; later or duplicate
                // messages are ignored without throwing.
                rx.OnInboxSignal += s => gotSig.TrySetResult(s.Text ?? "");
                rx.OnBinaryChunk += b => gotBin.TrySetResult(b.Length);
                rx.StartListening(new[] { testInbox });
                tx.StartListening(new[] { "awpc_tx_" + Guid.NewGuid().ToString("N").Substring(0, 6) });
                // A fixed pause before sending; no readiness signal from the listeners is awaited.
                await Task.Delay(2500);

                var signal = new SignalMessage { Type = "COMMS_MSG", FromId = "peer_tx", FromCallsign = "PC-UNIT", Text = "{\"txt\":\"Live PC-to-Mobile MQTT OK!\"}" };
                bool ok1 = await tx.SendToUserInboxAsync(testInbox, signal);
                bool ok2 = await tx.SendBinaryChunkAsync(testInbox, awdm);
                // If the 6-second timer finishes first, the result becomes "TIMEOUT".
                string sigRes = await Task.WhenAny(gotSig.Task, Task.Delay(6000)) == gotSig.Task ? await gotSig.Task : "TIMEOUT";
                // This wait starts only after the signal wait, but a chunk that arrived earlier is
                // still kept by the completion source. The worst case is about 12 seconds in
                // total, and -1 marks a timeout.
                int binLen = await Task.WhenAny(gotBin.Task, Task.Delay(6000)) == gotBin.Task ? await gotBin.Task : -1;
                sb.AppendLine($"mqtt_qos1_ok={ok1} rx_sig={sigRes}");
                sb.AppendLine($"mqtt_bin_ok={ok2} rx_bin_len={binLen} expected={awdm.Length}");
                if (!ok1 || !ok2 || sigRes == "TIMEOUT" || binLen != awdm.Length) throw new Exception("Live MQTT roundtrip failed");

                // Channel MQTT roundtrip: PC must be able to join a channel and exchange signals live.
                string testChannel = "ST-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                using var chRx = new ChannelMqttClient("ch_rx");
                using var chTx = new ChannelMqttClient("ch_tx");
                var gotCh = new TaskCompletionSource<string>();
                chRx.OnSignalReceived += s => gotCh.TrySetResult(s.Type + ":" + s.FromCallsign);
                // Both clients join with the same channel name and password. The receiver records
                // type and callsign, which must equal "HELLO:PC-BASE".
                chRx.Connect(testChannel, "pass123");
                chTx.Connect(testChannel, "pass123");
                await Task.Delay(2200);
                chTx.Send(new SignalMessage { Type = "HELLO", FromId = "ch_tx", FromCallsign = "PC-BASE", Text = "{\"u\":\"pcbase\"}" });
                string chRes = await Task.WhenAny(gotCh.Task, Task.Delay(5000)) == gotCh.Task ? await gotCh.Task : "TIMEOUT";
                sb.AppendLine($"channel_mqtt_rx={chRes}");
                if (chRes != "HELLO:PC-BASE") throw new Exception("Channel MQTT roundtrip failed");

                sb.AppendLine("PASS_ALL");
                File.WriteAllText(logPath, sb.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                // The exception's ToString adds its type, message and stack trace to the log.
                sb.AppendLine("FAIL: " + ex);
                File.WriteAllText(logPath, sb.ToString());
                return 1;
            }
        }
    }
}
