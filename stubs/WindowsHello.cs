// Stand-in for Windows Hello (Windows.Security.Credentials and Windows.Security.Cryptography) where it is
// not on the machine. Each named key is an RSA key kept per user in a PEM file under the local application
// data folder. Signing is PKCS#1 v1.5 with SHA-256, so one key always signs the same data the same way.
// Nothing prompts the user.
using System.Security.Cryptography;
using System.Text;

namespace Windows.Security.Credentials
{
    public enum KeyCredentialCreationOption { ReplaceExisting }

    public enum KeyCredentialStatus { Success, NotFound }

    public sealed record KeyCredentialRetrievalResult(KeyCredentialStatus Status, KeyCredential Credential);

    public sealed record KeyCredentialOperationResult(KeyCredentialStatus Status, byte[] Result);

    public sealed class KeyCredential(RSA key)
    {
        public Task<KeyCredentialOperationResult> RequestSignAsync(byte[] data) =>
            Task.FromResult(new KeyCredentialOperationResult(KeyCredentialStatus.Success, key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    public static class KeyCredentialManager
    {
        static string KeyPath(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "KeyCredentials", name + ".pem");

        public static Task<bool> IsSupportedAsync() => Task.FromResult(true);

        public static async Task<KeyCredentialRetrievalResult> RequestCreateAsync(string name, KeyCredentialCreationOption option)
        {
            var key = RSA.Create(2048);
            var path = KeyPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, key.ExportPkcs8PrivateKeyPem());
            return new(KeyCredentialStatus.Success, new KeyCredential(key));
        }

        public static async Task<KeyCredentialRetrievalResult> OpenAsync(string name)
        {
            var path = KeyPath(name);
            if (!File.Exists(path)) return new(KeyCredentialStatus.NotFound, null!);
            var key = RSA.Create();
            key.ImportFromPem(await File.ReadAllTextAsync(path));
            return new(KeyCredentialStatus.Success, new KeyCredential(key));
        }

        public static Task DeleteAsync(string name)
        {
            File.Delete(KeyPath(name));
            return Task.CompletedTask;
        }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 }

    public static class CryptographicBuffer
    {
        public static byte[] ConvertStringToBinary(string value, BinaryStringEncoding encoding) => Encoding.UTF8.GetBytes(value);

        public static void CopyToByteArray(byte[] buffer, out byte[] value) => value = buffer.ToArray();
    }
}
