/*
 * Tests KyberEngine's seal and open round trip, its length checks, and the session code it derives
 * from a public key. A sealed blob is the plaintext plus a fixed SealOverhead. Flipping one bit,
 * or opening with another keypair's private key, makes Open throw a CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using ZaldaDor.Bridge.Kyber;

namespace ZaldaDor.Bridge.Tests;

public class KyberTests
{
    [Fact]
    public void SealedBlobOpensWithThePrivateKeyAndRefusesTampering()
    {
        var pair = KyberEngine.GenerateKeypair();
        var blob = KyberEngine.Seal(pair.PublicKeyBytes, Encoding.UTF8.GetBytes("pairing secret"));

        // 14 is the UTF-8 byte length of "pairing secret".
        Assert.Equal(KyberEngine.SealOverhead + 14, blob.Length);
        Assert.Equal("pairing secret", Encoding.UTF8.GetString(KyberEngine.Open(pair.PrivateKeyBytes, blob)));

        blob[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => KyberEngine.Open(pair.PrivateKeyBytes, blob));
        Assert.ThrowsAny<CryptographicException>(() =>
            KyberEngine.Open(KyberEngine.GenerateKeypair().PrivateKeyBytes, KyberEngine.Seal(pair.PublicKeyBytes, [1, 2, 3])));
    }

    [Fact]
    public void WrongLengthsAreRefusedBeforeTheKem()
    {
        var pair = KyberEngine.GenerateKeypair();
        // A 10-byte public key, a blob one byte shorter than SealOverhead and a 5-byte private key
        // are each rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => KyberEngine.Seal(new byte[10], [1]));
        Assert.Throws<ArgumentException>(() => KyberEngine.Open(pair.PrivateKeyBytes, new byte[KyberEngine.SealOverhead - 1]));
        Assert.Throws<ArgumentException>(() => KyberEngine.Decapsulate(new byte[5], new byte[KyberEngine.KemCiphertextLength]));
    }

    [Fact]
    public void SessionCodeIsSevenHexCharsFromTheKeyDigest()
    {
        var key = KyberEngine.GenerateKeypair().PublicKeyBytes;
        var d = SHA512.HashData(key);
        // Expected code is the lowercase hex of digest bytes 0, 31 and 32 (six characters) plus
        // the high nibble of byte 63 as a seventh hex digit.
        var expected = Convert.ToHexString([d[0], d[31], d[32]]).ToLowerInvariant() + "0123456789abcdef"[d[63] >> 4];

        Assert.Equal(expected, KyberEngine.DeriveSessionCode(key));
        Assert.Equal(KyberEngine.DeriveSessionCode(key), KyberEngine.DeriveSessionCode(key));
    }
}
