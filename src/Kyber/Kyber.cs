/*
 * Wraps BouncyCastle ML-KEM-768 key generation, encapsulation and decapsulation, and joins it with
 * AES-GCM into a hybrid seal. Seal encapsulates to a public key, uses the 32-byte shared secret as
 * the AES key, and packs the KEM ciphertext, nonce, tag and ciphertext into one blob. Open splits
 * that blob and decapsulates with the private key. The shared secret is zeroed after each use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ZaldaDor.Bridge.Kyber;

public static class KyberEngine
{
    /// <summary>
    /// These sizes are fixed by ML-KEM-768, and the validators reject any key or ciphertext of
    /// another length before BouncyCastle parses it.
    /// </summary>
    public const int KemCiphertextLength = 1088;
    public const int PublicKeyLength = 1184;
    public const int PrivateKeyLength = 2400;
    public const int SharedSecretLength = 32;

    private const int AesNonceLength = 12;
    private const int AesTagLength = 16;
    /// <summary>
    /// Every sealed plaintext grows by 1088 + 12 + 16 = 1116 bytes, so a 100-byte plaintext seals
    /// to 1216 bytes.
    /// </summary>
    public const int SealOverhead = KemCiphertextLength + AesNonceLength + AesTagLength;

    /// <summary>
    /// Bound into every tag as associated data, so a blob opens only under the same label; changing
    /// it makes every existing blob fail to open.
    /// </summary>
    private static readonly byte[] HybridAad = Encoding.UTF8.GetBytes("zaldador.bridge.kyber.hybrid.v1");

    public static KyberKeypair GenerateKeypair()
    {
        var generator = new MLKemKeyPairGenerator();
        generator.Init(new MLKemKeyGenerationParameters(new SecureRandom(), MLKemParameters.ml_kem_768));

        var pair = generator.GenerateKeyPair();
        var publicKey = (MLKemPublicKeyParameters)pair.Public;
        var privateKey = (MLKemPrivateKeyParameters)pair.Private;

        return new KyberKeypair(publicKey.GetEncoded(), privateKey.GetEncoded());
    }

    public static KyberEncapsulation Encapsulate(byte[] publicKey)
    {
        ValidatePublicKey(publicKey);

        var publicParams = MLKemPublicKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, publicKey);
        var encapsulator = new MLKemEncapsulator(MLKemParameters.ml_kem_768);
        encapsulator.Init(publicParams);

        var kemCiphertext = new byte[encapsulator.EncapsulationLength];
        var sharedSecret = new byte[encapsulator.SecretLength];
        // Fills both buffers: the ciphertext to send and the secret that the private-key holder
        // will recover from it.
        encapsulator.Encapsulate(kemCiphertext, 0, kemCiphertext.Length, sharedSecret, 0, sharedSecret.Length);

        return new KyberEncapsulation(kemCiphertext, sharedSecret);
    }

    public static byte[] Decapsulate(byte[] privateKey, byte[] kemCiphertext)
    {
        ValidatePrivateKey(privateKey);
        if (kemCiphertext is null) throw new ArgumentNullException(nameof(kemCiphertext));
        if (kemCiphertext.Length != KemCiphertextLength)
            throw new ArgumentException(
                $"KEM ciphertext must be {KemCiphertextLength} bytes, got {kemCiphertext.Length}.",
                nameof(kemCiphertext));

        var privateParams = MLKemPrivateKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, privateKey);
        var decapsulator = new MLKemDecapsulator(MLKemParameters.ml_kem_768);
        decapsulator.Init(privateParams);

        var sharedSecret = new byte[decapsulator.SecretLength];
        // ML-KEM gives no error here for a wrong key or altered ciphertext; it returns a different
        // secret, and the failure shows up later as a tag mismatch in Open.
        decapsulator.Decapsulate(kemCiphertext, sharedSecret);

        return sharedSecret;
    }

    public static byte[] Seal(byte[] publicKey, byte[] plaintext)
    {
        if (plaintext is null) throw new ArgumentNullException(nameof(plaintext));

        // Encapsulate also validates publicKey, so a null or wrong-length key throws before any
        // encryption.
        var encapsulation = Encapsulate(publicKey);
        try
        {
            // Each seal gets both a fresh nonce and a fresh key, because each encapsulation yields
            // a new secret.
            var nonce = RandomNumberGenerator.GetBytes(AesNonceLength);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[AesTagLength];

            using (var aesGcm = new AesGcm(encapsulation.SharedSecret, AesTagLength))
            {
                aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, HybridAad);
            }

            // Layout: [0,1088) KEM ciphertext, [1088,1100) nonce, [1100,1116) tag, [1116,end) AES
            // ciphertext. Open reads the same offsets.
            var output = new byte[SealOverhead + ciphertext.Length];
            Buffer.BlockCopy(encapsulation.KemCiphertext, 0, output, 0, KemCiphertextLength);
            Buffer.BlockCopy(nonce, 0, output, KemCiphertextLength, AesNonceLength);
            Buffer.BlockCopy(tag, 0, output, KemCiphertextLength + AesNonceLength, AesTagLength);
            Buffer.BlockCopy(ciphertext, 0, output, SealOverhead, ciphertext.Length);
            return output;
        }
        finally
        {
            // Runs on success and on failure, so the AES key is wiped either way.
            Array.Clear(encapsulation.SharedSecret, 0, encapsulation.SharedSecret.Length);
        }
    }

    public static byte[] Open(byte[] privateKey, byte[] sealedBlob)
    {
        if (sealedBlob is null) throw new ArgumentNullException(nameof(sealedBlob));
        // A blob of exactly 1116 bytes passes this check and opens to an empty plaintext.
        if (sealedBlob.Length < SealOverhead)
            throw new ArgumentException(
                $"Sealed blob too short: {sealedBlob.Length} < {SealOverhead} (= overhead).",
                nameof(sealedBlob));

        var kemCiphertext = new byte[KemCiphertextLength];
        var nonce = new byte[AesNonceLength];
        var tag = new byte[AesTagLength];
        var ciphertext = new byte[sealedBlob.Length - SealOverhead];

        Buffer.BlockCopy(sealedBlob, 0, kemCiphertext, 0, KemCiphertextLength);
        Buffer.BlockCopy(sealedBlob, KemCiphertextLength, nonce, 0, AesNonceLength);
        Buffer.BlockCopy(sealedBlob, KemCiphertextLength + AesNonceLength, tag, 0, AesTagLength);
        Buffer.BlockCopy(sealedBlob, SealOverhead, ciphertext, 0, ciphertext.Length);

        var sharedSecret = Decapsulate(privateKey, kemCiphertext);
        try
        {
            var plaintext = new byte[ciphertext.Length];
            using (var aesGcm = new AesGcm(sharedSecret, AesTagLength))
            {
                // Throws a CryptographicException when the tag fails, whether from a wrong private
                // key, altered bytes or different associated data.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, HybridAad);
            }
            return plaintext;
        }
        finally
        {
            Array.Clear(sharedSecret, 0, sharedSecret.Length);
        }
    }

    public static string DeriveSessionCode(byte[] publicKey)
    {
        ValidatePublicKey(publicKey);

        using var sha512 = SHA512.Create();
        var digest = sha512.ComputeHash(publicKey);

        const string hex = "0123456789abcdef";
        // The code is seven lowercase hex characters taken from the SHA-512 digest. Bytes 0, 31
        // and 32 give six, and the high nibble of byte 63 gives the seventh; for example, bytes
        // AB, 01, FF and 7C give ab01ff7.
        var firstSix = Convert.ToHexString(new[] { digest[0], digest[31], digest[32] }).ToLowerInvariant();
        var seventh = hex[digest[63] >> 4];
        return firstSix + seventh;
    }

    private static void ValidatePublicKey(byte[] publicKey)
    {
        if (publicKey is null) throw new ArgumentNullException(nameof(publicKey));
        if (publicKey.Length != PublicKeyLength)
            throw new ArgumentException(
                $"Public key must be {PublicKeyLength} bytes, got {publicKey.Length}.",
                nameof(publicKey));
    }

    private static void ValidatePrivateKey(byte[] privateKey)
    {
        if (privateKey is null) throw new ArgumentNullException(nameof(privateKey));
        if (privateKey.Length != PrivateKeyLength)
            throw new ArgumentException(
                $"Private key must be {PrivateKeyLength} bytes, got {privateKey.Length}.",
                nameof(privateKey));
    }
}

/// <summary>
/// Records compare these arrays by reference, not by content.
/// </summary>
public sealed record KyberKeypair(byte[] PublicKeyBytes, byte[] PrivateKeyBytes);
public sealed record KyberEncapsulation(byte[] KemCiphertext, byte[] SharedSecret);
