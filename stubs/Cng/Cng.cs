/*
 * Stand-in for Windows' CNG key storage, which Mono lacks (its CngKey throws
 * NotImplementedException). The build compiles it only when not on Windows, and it declares just
 * the members that FQAutoDeviceIdentity calls. Keys are ECDSA P-256 and persist for the user, one
 * file per key name holding the private scalar in hex, under Microsoft/Crypto/Keys in the
 * application data folder. The elliptic-curve work is BouncyCastle's.
 */
using System.IO;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    public sealed class CngProvider
    {
        public static readonly CngProvider MicrosoftSoftwareKeyStorageProvider = new CngProvider();
    }

    public sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm ECDsaP256 = new CngAlgorithm("ECDSA_P256");
        private CngAlgorithm(string algorithm) { Algorithm = algorithm; }
        public string Algorithm { get; private set; }
    }

    public sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    public enum CngExportPolicies { None = 0 }
    public enum CngKeyUsages { Signing = 2 }
    public enum CngKeyCreationOptions { None = 0 }

    public sealed class CngKeyCreationParameters
    {
        public CngProvider Provider { get; set; }
        public CngExportPolicies ExportPolicy { get; set; }
        public CngKeyUsages KeyUsage { get; set; }
        public CngKeyCreationOptions KeyCreationOptions { get; set; }
    }

    public sealed class CngKey : IDisposable
    {
        private static readonly ECDomainParameters P256 = ECNamedDomainParameters.LookupOid(SecObjectIdentifiers.SecP256r1);
        internal readonly ECPrivateKeyParameters PrivateKey;
        internal readonly ECPublicKeyParameters PublicKey;

        private CngKey(BigInteger d)
        {
            PrivateKey = new ECPrivateKeyParameters(d, P256);
            PublicKey = new ECPublicKeyParameters(P256.G.Multiply(d).Normalize(), P256);
        }

        public CngAlgorithm Algorithm { get { return CngAlgorithm.ECDsaP256; } }

        private static string Store(string keyName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Crypto", "Keys", keyName);
        }

        /// <summary>Throws NTE_BAD_KEYSET (0x80090016) when the user has no key of that name.</summary>
        public static CngKey Open(string keyName, CngProvider provider)
        {
            string file = Store(keyName);
            if (!File.Exists(file)) throw new CryptographicException(unchecked((int)0x80090016));
            return new CngKey(new BigInteger(File.ReadAllText(file).Trim(), 16));
        }

        /// <summary>Throws NTE_EXISTS (0x8009000F) when the user already has a key of that name.</summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters)
        {
            string file = Store(keyName);
            if (File.Exists(file)) throw new CryptographicException(unchecked((int)0x8009000F));
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            BigInteger d = ((ECPrivateKeyParameters)generator.GenerateKeyPair().Private).D;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, d.ToString(16));
            return new CngKey(d);
        }

        /// <summary>BCRYPT_ECCKEY_BLOB for P-256: magic "ECS1", key length 32, then X and Y big-endian.</summary>
        public byte[] Export(CngKeyBlobFormat format)
        {
            byte[] blob = new byte[72];
            BitConverter.GetBytes(0x31534345u).CopyTo(blob, 0);
            BitConverter.GetBytes(32u).CopyTo(blob, 4);
            PublicKey.Q.AffineXCoord.GetEncoded().CopyTo(blob, 8);
            PublicKey.Q.AffineYCoord.GetEncoded().CopyTo(blob, 40);
            return blob;
        }

        public void Dispose() { }
    }

    /// <summary>ECDSA over SHA-256 with the signature as r and s, 32 bytes each.</summary>
    public sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        public byte[] SignData(byte[] data)
        {
            return Signer(true, data).GenerateSignature();
        }

        public bool VerifyData(byte[] data, byte[] signature)
        {
            return Signer(false, data).VerifySignature(signature);
        }

        private ISigner Signer(bool signing, byte[] data)
        {
            ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(signing, signing ? (ICipherParameters)key.PrivateKey : key.PublicKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer;
        }

        public void Dispose() { }
    }
}
