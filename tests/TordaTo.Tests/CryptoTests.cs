/*
 * Checks the channel crypto and the signal message format with fixed inputs and no network. Topic
 * and key derivation must give the same result for the same channel and passphrase and differ when
 * either one changes. Text envelopes and binary frames must round-trip under the right key and
 * come back empty or null under a wrong key, a flipped bit or input that is not an envelope.
 * Signal JSON must map the short wire names and refuse both non-JSON text and a JSON array.
 */
using System.Text;
using TordaTo.Crypto;
using TordaTo.Signaling;
using Xunit;

namespace TordaTo.Tests;

public sealed class CryptoTests
{
    [Fact]
    public void Topics_AreFixedPerChannelAndPassphrase()
    {
        string topic = ChannelCrypto.DeriveTopic("ops", "secret");
        // A topic is the fixed prefix followed by exactly 24 lowercase hex digits.
        Assert.Matches("^briredex/p2p/v1/[0-9a-f]{24}$", topic);
        Assert.Equal(topic, ChannelCrypto.DeriveTopic("ops", "secret"));
        Assert.NotEqual(topic, ChannelCrypto.DeriveTopic("ops", "secret2"));
        Assert.NotEqual(topic, ChannelCrypto.DeriveTopic("ops2", "secret"));
        Assert.Equal(ChannelCrypto.DeriveKey("ops", "secret"), ChannelCrypto.DeriveKey("ops", "secret"));
    }

    [Fact]
    public void Envelopes_WithAWrongKeyOrAChangedByte_AreDropped()
    {
        byte[] key = ChannelCrypto.DeriveKey("ops", "secret");
        byte[] otherKey = ChannelCrypto.DeriveKey("ops", "other");

        string envelope = ChannelCrypto.Encrypt("hello", key);
        Assert.Equal("hello", ChannelCrypto.Decrypt(envelope, key));
        // A wrong key yields an empty string rather than an exception or garbled text.
        Assert.Equal("", ChannelCrypto.Decrypt(envelope, otherKey));
        byte[] changed = Convert.FromBase64String(envelope);
        // Flips the lowest bit of the envelope's last byte; decryption must notice the change and
        // return empty.
        changed[^1] ^= 1;
        Assert.Equal("", ChannelCrypto.Decrypt(Convert.ToBase64String(changed), key));
        // Text that is not Base64 at all also gives an empty string instead of throwing.
        Assert.Equal("", ChannelCrypto.Decrypt("not an envelope", key));

        byte[] data = Encoding.UTF8.GetBytes("chunk");
        byte[] binary = ChannelCrypto.EncryptBinary(data, key);
        Assert.Equal(1, binary[0]);
        // Binary frames start with byte 1, while a Base64 envelope's first UTF-8 byte is always a
        // printable character, so a receiver can tell the two apart by the first byte.
        Assert.NotEqual(1, Encoding.UTF8.GetBytes(envelope)[0]);
        Assert.Equal(data, ChannelCrypto.DecryptBinary(binary, key));
        Assert.Null(ChannelCrypto.DecryptBinary(binary, otherKey));
        // A changed byte inside the binary frame must make decryption fail with null.
        binary[5] ^= 1;
        Assert.Null(ChannelCrypto.DecryptBinary(binary, key));
    }

    [Fact]
    public void SignalMessages_ReadTheWireNames_AndRefuseOtherText()
    {
        // The wire names t, from and cs map to Type, FromId and FromCallsign.
        var msg = SignalMessage.FromJson("{\"t\":\"HELLO\",\"from\":\"pc1\",\"cs\":\"BASE-01\"}")!;
        Assert.Equal(("HELLO", "pc1", "BASE-01"), (msg.Type, msg.FromId, msg.FromCallsign));

        var sent = new SignalMessage { Type = "PTT", FromId = "a", ToId = "b", IsTransmitting = true, Text = "x" };
        var back = SignalMessage.FromJson(sent.ToJson())!;
        Assert.Equal((sent.ToId, sent.IsTransmitting, sent.Text, sent.Timestamp), (back.ToId, back.IsTransmitting, back.Text, back.Timestamp));
        // The timestamp was never set by the test, so this checks that a new message fills it in
        // itself.
        Assert.True(sent.Timestamp > 0);

        Assert.Null(SignalMessage.FromJson("not json"));
        Assert.Null(SignalMessage.FromJson("[1,2]"));
    }
}
