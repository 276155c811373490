/*
 * Reads one JSON request from standard input and writes one JSON object to standard output, with
 * either a value or an error. "status" reports whether Windows Hello key credentials are
 * supported, and "forget" deletes a context's key and blob. "enroll" and "unlock" have Windows
 * Hello sign a challenge built from the context, then hash the signature into an AES-GCM key.
 * "enroll" uses that key to encrypt the secret into a file, and "unlock" decrypts it. Unlock works
 * only if re-signing the same challenge gives the same signature as at enrollment.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;

try
{
    var input = await Console.In.ReadToEndAsync();
    using var doc = JsonDocument.Parse(input);
    var root = doc.RootElement;
    var action = root.GetProperty("action").GetString();

    if (action == "status")
    {
        var available = await KeyCredentialManager.IsSupportedAsync();
        Console.Write(JsonSerializer.Serialize(new { value = available }));
        return;
    }

    var context = root.GetProperty("context").GetString()!;
    var directory = root.GetProperty("directory").GetString()!;
    // Hashing the context gives a fixed 64-character hex name that can be used in both a key name
    // and a file name, and each context always maps to the same pair.
    var contextHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context)));
    var keyName = "Nook.Private.LocalWrap.v1." + contextHash;
    var blobPath = Path.Combine(directory, contextHash + ".json");

    if (action == "forget")
    {
        // The result of the delete is not checked, and a missing blob is skipped, so this path
        // reports true either way.
        await KeyCredentialManager.DeleteAsync(keyName);
        if (File.Exists(blobPath)) File.Delete(blobPath);
        Console.Write(JsonSerializer.Serialize(new { value = true }));
        return;
    }
    if (!await KeyCredentialManager.IsSupportedAsync())
        throw new Exception("Windows Hello אינו מוגדר במחשב. הגדירו אותו בהגדרות Windows או השתמשו בסיסמת הספרייה.");

    KeyCredentialRetrievalResult result;
    if (action == "enroll")
        result = await KeyCredentialManager.RequestCreateAsync(keyName, KeyCredentialCreationOption.ReplaceExisting);
    else
        result = await KeyCredentialManager.OpenAsync(keyName);

    if (result.Status != KeyCredentialStatus.Success)
        throw new Exception("Windows Hello לא אישר פתיחה. ניתן להשתמש בסיסמת הספרייה.");

    // Putting the context in the challenge gives each context its own signature and therefore its
    // own wrapping key.
    var challenge = CryptographicBuffer.ConvertStringToBinary("Nook local vault wrapping v1\n" + context, BinaryStringEncoding.Utf8);
    var signResult = await result.Credential.RequestSignAsync(challenge);
    if (signResult.Status != KeyCredentialStatus.Success)
        throw new Exception("בקשת Windows Hello בוטלה או נדחתה.");
    CryptographicBuffer.CopyToByteArray(signResult.Result, out var signature);
    // SHA-256 turns the signature, whatever its length, into the 32-byte key that AES-256 needs.
    var wrappingKey = SHA256.HashData(signature);
    CryptographicOperations.ZeroMemory(signature);

    try
    {
        using var aes = new AesGcm(wrappingKey, 16);
        // Using the context as associated data binds the blob to it, so decrypting under another
        // context fails authentication.
        var aad = Encoding.UTF8.GetBytes(context);
        if (action == "enroll")
        {
            var secret = Encoding.UTF8.GetBytes(root.GetProperty("secret").GetString()!);
            // A fresh random 12-byte nonce is generated on every enrollment and stored alongside
            // the ciphertext.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[secret.Length];
            var tag = new byte[16];
            aes.Encrypt(nonce, secret, cipher, tag, aad);
            CryptographicOperations.ZeroMemory(secret);
            Directory.CreateDirectory(directory);
            var blob = JsonSerializer.Serialize(new { nonce = Convert.ToBase64String(nonce), cipher = Convert.ToBase64String(cipher), tag = Convert.ToBase64String(tag) });
            // Writing to a temporary file and then moving it over the target keeps readers from
            // seeing a half-written blob.
            await File.WriteAllTextAsync(blobPath + ".tmp", blob);
            File.Move(blobPath + ".tmp", blobPath, true);
            Console.Write(JsonSerializer.Serialize(new { value = true }));
            return;
        }
        if (action == "unlock")
        {
            using var wrapped = JsonDocument.Parse(await File.ReadAllTextAsync(blobPath));
            var wr = wrapped.RootElement;
            var cipher = Convert.FromBase64String(wr.GetProperty("cipher").GetString()!);
            var recovered = new byte[cipher.Length];
            // Decrypt throws if the tag does not match, and the outer catch reports that as an
            // error.
            aes.Decrypt(Convert.FromBase64String(wr.GetProperty("nonce").GetString()!), cipher, Convert.FromBase64String(wr.GetProperty("tag").GetString()!), recovered, aad);
            Console.Write(JsonSerializer.Serialize(new { value = Encoding.UTF8.GetString(recovered) }));
            CryptographicOperations.ZeroMemory(recovered);
            return;
        }
        throw new Exception("Unknown action");
    }
    finally
    {
        // This runs on every exit from the block, including thrown errors, so the wrapping key is
        // always zeroed.
        CryptographicOperations.ZeroMemory(wrappingKey);
    }
}
catch (Exception ex)
{
    // A missing blob, which happens when unlock runs before enroll, gets its own message instead
    // of the exception text.
    Console.Write(JsonSerializer.Serialize(new { error = ex is FileNotFoundException ? "יש להפעיל תחילה Windows Hello בהגדרות הספרייה במכשיר הזה." : ex.Message }));
}
