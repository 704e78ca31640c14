/*
 * Builds a window with a channel and passphrase bar over a log list, and wires three clients to
 * it: a personal inbox listening on the user's lowercased login name, a channel client joined on
 * demand, and a licence client revalidated once at start. Inbox and channel signals become
 * timestamped log lines, marshalled onto the UI thread. Binary frames from the inbox are decoded
 * and written into the local store as incoming file chunks. Sending wraps the message box text as
 * a JSON txt field in a COMMS_MSG signal on the channel. On close, listening and the connection
 * stop before all three clients are disposed.
 */
using App.Push;
using System.Text.Json;
using TordaTo.Signaling;
using TordaTo.Storage;

namespace TordaTo
{
    /// <summary>
    /// The main window: joins the store, the licence check, the personal inbox and one channel,
    /// and lists what they report.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Used as the window title, the inbox and channel identity and the FromId of sent
        /// messages, so it is trimmed and lowercased once here.
        /// </summary>
        private readonly string _peerId = Environment.UserName.Trim().ToLowerInvariant();
        private readonly string _callsign = Environment.MachineName;
        private readonly LocalDataStore _store = new();
        private readonly LicenseClient _license;
        private readonly GlobalInboxClient _inbox;
        private readonly ChannelMqttClient _channel;

        private readonly TextBox _channelBox = new() { Width = 140, PlaceholderText = "Channel" };
        private readonly TextBox _passBox = new() { Width = 140, PlaceholderText = "Passphrase", UseSystemPasswordChar = true };
        private readonly Button _joinButton = new() { Text = "Join", AutoSize = true };
        private readonly TextBox _messageBox = new() { Width = 240, PlaceholderText = "Message" };
        private readonly Button _sendButton = new() { Text = "Send", AutoSize = true };
        private readonly ListBox _log = new() { Dock = DockStyle.Fill, IntegralHeight = false };

        public MainForm()
        {
            Text = "TordaTo - " + _peerId;
            ClientSize = new Size(720, 420);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { _channelBox, _passBox, _joinButton, _messageBox, _sendButton });
            // The filled list is added before the top bar so the bar claims its strip first and
            // the list fills what is left; swapping them would let the bar cover the top of the
            // list.
            Controls.Add(_log);
            Controls.Add(bar);

            _license = new LicenseClient(_store.RootDir);
            _inbox = new GlobalInboxClient(_peerId);
            _channel = new ChannelMqttClient(_peerId);

            // Both clients may raise these events off the UI thread, so every handler goes through
            // AddLine rather than touching the list directly.
            _inbox.OnInboxSignal += s => AddLine("inbox " + Describe(s));
            _inbox.OnBinaryChunk += StoreChunk;
            _channel.OnSignalReceived += s => AddLine("channel " + Describe(s));
            _channel.OnStateChanged += (state, host) => AddLine($"channel {state} {host}");
            // The channel name is trimmed but the passphrase is passed exactly as typed, spaces
            // included.
            _joinButton.Click += (_, _) => _channel.Connect(_channelBox.Text.Trim(), _passBox.Text);
            _sendButton.Click += (_, _) => SendMessage();

            // Listening starts in the constructor, before the window handle exists, so anything
            // reported that early is dropped by the check in AddLine.
            _inbox.StartListening(new[] { _peerId });
            // Started without awaiting so the constructor does not block on it; the returned task
            // and its state are not used here.
            _ = _license.RevalidateAsync("", "");
        }

        private void SendMessage()
        {
            _channel.Send(new SignalMessage
            {
                Type = "COMMS_MSG",
                FromId = _peerId,
                FromCallsign = _callsign,
                Text = JsonSerializer.Serialize(new { txt = _messageBox.Text })
            });
            // The box is cleared right after Send returns; the shown code does not wait for
            // delivery first.
            _messageBox.Clear();
        }

        private void StoreChunk(byte[] frame)
        {
            var chunk = LocalDataStore.DecodeCommsBinaryChunk(frame);
            // Decoding gives null for a frame that does not fit the chunk layout, and such a frame
            // is silently ignored.
            if (chunk == null) return;
            var c = chunk.Value;
            _store.WriteIncomingCommsChunk(c.fileId, c.chunkIndex, c.totalChunks, c.chunkSize, c.data);
        }

        private static string Describe(SignalMessage s) => $"{s.Type} from {s.FromCallsign}: {s.Text}";

        private void AddLine(string line)
        {
            // BeginInvoke needs a live handle, so lines arriving before the window is shown or
            // after it is disposed are dropped instead.
            if (IsDisposed || !IsHandleCreated) return;
            // Queued onto the UI thread without waiting; the stamp uses local time in 24-hour
            // form, such as 14:05:09.
            BeginInvoke(() => _log.Items.Add($"{DateTime.Now:HH:mm:ss} {line}"));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Listening stops and the channel disconnects before any client is disposed, then
            // base.OnFormClosed runs last.
            _inbox.StopListening();
            _channel.Disconnect();
            _inbox.Dispose();
            _channel.Dispose();
            _license.Dispose();
            base.OnFormClosed(e);
        }
    }
}
