using System;
using System.Security.Cryptography;

namespace JaldaTec.Loader
{
    /// <summary>
    /// Mã hoá / giải mã DLL module bằng AES (khoá và IV ngẫu nhiên mỗi lần đăng).
    /// <see cref="EncryptedModule.Sha256"/> là SHA-256 (hex thường) của DLL gốc — cũng là khoá cache manifest.
    /// </summary>
    public static class ModuleCrypto
    {
        public sealed class EncryptedModule
        {
            public byte[] Cipher { get; init; } = Array.Empty<byte>();
            public string KeyBase64 { get; init; } = "";
            public string IvBase64 { get; init; } = "";
            public string Sha256 { get; init; } = "";
        }

        public static EncryptedModule Encrypt(byte[] plaintext)
        {
            if (plaintext is null) throw new ArgumentNullException(nameof(plaintext));
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.GenerateKey();
            // A fresh key and IV on every call, so encrypting the same DLL twice gives different
            // ciphertext but the same Sha256.
            aes.GenerateIV();
            return new EncryptedModule
            {
                Cipher = aes.EncryptCbc(plaintext, aes.IV),
                KeyBase64 = Convert.ToBase64String(aes.Key),
                IvBase64 = Convert.ToBase64String(aes.IV),
                Sha256 = Sha256Hex(plaintext),
            };
        }

        /// <summary>Giải mã blob; ném <see cref="CryptographicException"/> khi khoá sai hoặc SHA-256 không khớp.</summary>
        public static byte[] Decrypt(byte[] cipher, string keyBase64, string ivBase64, string? expectedSha256)
        {
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(keyBase64 ?? "");
            var plain = aes.DecryptCbc(cipher ?? Array.Empty<byte>(), Convert.FromBase64String(ivBase64 ?? ""));
            // The hash check runs only when an expected value is given. The comparison ignores
            // case and surrounding spaces, so an upper-case hex string also matches.
            if (!string.IsNullOrEmpty(expectedSha256)
                && !string.Equals(Sha256Hex(plain), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException(UiText.L("SHA-256 của module không khớp."));
            return plain;
        }

        /// <summary>
        /// The 32-byte digest becomes 64 lowercase hex characters; the loader registry and the
        /// manifest file names use this exact form.
        /// </summary>
        public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }
}
