// Stand-in for Lextm.SharpSnmpLib: the SNMPv3 user-based security model (RFC 3414), written from
// the RFCs: keys localized from passphrases, HMAC authentication (RFC 3414, RFC 7860), DES-CBC
// (RFC 3414) and AES-CFB (RFC 3826) privacy, AES-192/256 keys extended past a short hash.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security
{
    /// <summary>An authentication protocol: the hash a user's key is localized with and messages are signed with.</summary>
    public sealed class AuthenticationProvider
    {
        private readonly HashAlgorithmName _hash;

        private AuthenticationProvider(HashAlgorithmName hash, int digestLength)
        {
            _hash = hash;
            DigestLength = digestLength;
        }

        public static AuthenticationProvider None { get; } = new(default, 0);

        /// <summary>HMAC-MD5-96 (RFC 3414).</summary>
        public static AuthenticationProvider Md5 { get; } = new(HashAlgorithmName.MD5, 12);

        /// <summary>HMAC-SHA-96 (RFC 3414).</summary>
        public static AuthenticationProvider Sha1 { get; } = new(HashAlgorithmName.SHA1, 12);

        /// <summary>HMAC-SHA-256 truncated to 192 bits (RFC 7860).</summary>
        public static AuthenticationProvider Sha256 { get; } = new(HashAlgorithmName.SHA256, 24);

        /// <summary>HMAC-SHA-384 truncated to 256 bits (RFC 7860).</summary>
        public static AuthenticationProvider Sha384 { get; } = new(HashAlgorithmName.SHA384, 32);

        /// <summary>HMAC-SHA-512 truncated to 384 bits (RFC 7860).</summary>
        public static AuthenticationProvider Sha512 { get; } = new(HashAlgorithmName.SHA512, 48);

        /// <summary>The octets of the truncated HMAC a message carries; 0 when messages are not signed.</summary>
        public int DigestLength { get; }

        /// <summary>
        /// The key localized to an engine (RFC 3414 A.2): the passphrase repeated to 1 MiB and hashed
        /// (Ku), then hashed again between copies of Ku: H(Ku | engineID | Ku).
        /// </summary>
        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            ArgumentNullException.ThrowIfNull(password);
            ArgumentNullException.ThrowIfNull(engineId);
            if (password.Length == 0)
            {
                throw new ArgumentException("An SNMPv3 key needs a passphrase.", nameof(password));
            }

            using var hash = IncrementalHash.CreateHash(_hash);
            var block = new byte[64];
            for (var count = 0; count < 1048576; count += block.Length)
            {
                for (var i = 0; i < block.Length; i++)
                {
                    block[i] = password[(count + i) % password.Length];
                }

                hash.AppendData(block);
            }

            var ku = hash.GetHashAndReset();
            hash.AppendData(ku);
            hash.AppendData(engineId);
            hash.AppendData(ku);
            return hash.GetHashAndReset();
        }

        internal byte[] Hash(byte[] data) => CryptographicOperations.HashData(_hash, data);

        /// <summary>The HMAC of the whole message under the localized key, truncated to <see cref="DigestLength"/>.</summary>
        internal byte[] Sign(byte[] key, byte[] message) =>
            CryptographicOperations.HmacData(_hash, key, message)[..DigestLength];
    }

    /// <summary>A privacy protocol: the cipher the scoped PDU is encrypted with, and the key length it takes.</summary>
    public sealed class PrivacyProvider
    {
        private static long _salt = Random.Shared.NextInt64();

        private PrivacyProvider(int keyLength) => KeyLength = keyLength;

        public static PrivacyProvider None { get; } = new(0);

        /// <summary>CBC-DES (RFC 3414 8): a DES key and a pre-IV of 8 octets each.</summary>
        public static PrivacyProvider Des { get; } = new(16);

        /// <summary>CFB128-AES-128 (RFC 3826).</summary>
        public static PrivacyProvider Aes128 { get; } = new(16);

        /// <summary>CFB128-AES-192, the key extended as <see cref="PasswordToKey"/> says.</summary>
        public static PrivacyProvider Aes192 { get; } = new(24);

        /// <summary>CFB128-AES-256, the key extended as <see cref="PasswordToKey"/> says.</summary>
        public static PrivacyProvider Aes256 { get; } = new(32);

        /// <summary>The octets of localized key the cipher takes; 0 when nothing is encrypted.</summary>
        public int KeyLength { get; }

        /// <summary>
        /// The privacy key: the passphrase localized by the user's authentication hash. A hash
        /// shorter than the cipher's key (AES-192/256 under MD5 or SHA-1) is extended by appending
        /// the hash of the key so far until it is long enough.
        /// </summary>
        public byte[] PasswordToKey(AuthenticationProvider authentication, byte[] password, byte[] engineId)
        {
            ArgumentNullException.ThrowIfNull(authentication);
            var key = authentication.PasswordToKey(password, engineId);
            while (key.Length < KeyLength)
            {
                key = [.. key, .. authentication.Hash(key)];
            }

            return key[..KeyLength];
        }

        /// <summary>Encrypts a scoped PDU; the salt sent as msgPrivacyParameters comes out with it.</summary>
        internal byte[] Encrypt(byte[] key, int boots, int time, byte[] plain, out byte[] salt)
        {
            salt = new byte[8];
            var counter = Interlocked.Increment(ref _salt);
            if (this == Des)
            {
                // RFC 3414 8.1.1.1: the salt is the engine boots and a local 32-bit counter.
                BinaryPrimitives.WriteInt32BigEndian(salt, boots);
                BinaryPrimitives.WriteInt32BigEndian(salt.AsSpan(4), (int)counter);
            }
            else
            {
                BinaryPrimitives.WriteInt64BigEndian(salt, counter);
            }

            return Crypt(true, key, boots, time, salt, plain);
        }

        internal byte[] Decrypt(byte[] key, int boots, int time, byte[] salt, byte[] cipher)
        {
            if (salt.Length != 8)
            {
                throw new CryptographicException("The privacy parameters of an SNMPv3 message are not 8 octets.");
            }

            return Crypt(false, key, boots, time, salt, cipher);
        }

        private byte[] Crypt(bool encrypt, byte[] key, int boots, int time, byte[] salt, byte[] data)
        {
            if (this == Des)
            {
                // RFC 3414 8.1.1.1: IV = pre-IV XOR salt; the plaintext is padded to 8 octets.
                using var des = DES.Create();
                des.Key = key[..8];
                var iv = key[8..16];
                for (var i = 0; i < iv.Length; i++)
                {
                    iv[i] ^= salt[i];
                }

                var block = Padded(data, 8);
                return encrypt ? des.EncryptCbc(block, iv, PaddingMode.None) : des.DecryptCbc(block, iv, PaddingMode.None);
            }

            // RFC 3826 3.1.2.1: IV = engine boots | engine time | salt; CFB128 needs no padding, so
            // the stream is cut back to the data's length.
            using var aes = Aes.Create();
            aes.Key = key;
            var vector = new byte[16];
            BinaryPrimitives.WriteInt32BigEndian(vector, boots);
            BinaryPrimitives.WriteInt32BigEndian(vector.AsSpan(4), time);
            salt.CopyTo(vector, 8);
            var padded = Padded(data, 16);
            var result = encrypt
                ? aes.EncryptCfb(padded, vector, PaddingMode.None, 128)
                : aes.DecryptCfb(padded, vector, PaddingMode.None, 128);
            return result[..data.Length];
        }

        private static byte[] Padded(byte[] data, int block) =>
            data.Length % block == 0 ? data : [.. data, .. new byte[block - (data.Length % block)]];
    }

    /// <summary>A user of the user-based security model, at one security level, with its keys localized to one engine.</summary>
    public sealed class UsmUser(OctetString name, AuthenticationProvider authentication, byte[]? authenticationKey, PrivacyProvider privacy, byte[]? privacyKey)
    {
        public OctetString Name { get; } = name ?? throw new ArgumentNullException(nameof(name));
        public AuthenticationProvider Authentication { get; } = authentication ?? throw new ArgumentNullException(nameof(authentication));
        public byte[]? AuthenticationKey { get; } = authenticationKey;
        public PrivacyProvider Privacy { get; } = privacy ?? throw new ArgumentNullException(nameof(privacy));
        public byte[]? PrivacyKey { get; } = privacyKey;

        public bool Authenticates => Authentication.DigestLength > 0;
        public bool Encrypts => Privacy.KeyLength > 0;

        /// <summary>The same user at the level a message's flags name (authenticated, encrypted).</summary>
        internal UsmUser AtLevel(bool authenticates, bool encrypts) => new(Name,
            authenticates ? Authentication : AuthenticationProvider.None, authenticates ? AuthenticationKey : null,
            encrypts ? Privacy : PrivacyProvider.None, encrypts ? PrivacyKey : null);
    }
}
