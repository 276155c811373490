/*
 * Drives the built program end to end: each Run starts a fresh process, writes one JSON request to
 * its input and parses the JSON reply, whose "value" or "error" the tests check. Blobs and keys
 * persist between runs in two temporary folders that Dispose removes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Program.Tests;

// Each test runs the built program once per request, as its host does, with its own blob folder and key store.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Passed as XDG_DATA_HOME, which .NET on Unix uses for the local application data folder, so
    /// keys the child process stores stay inside this test.
    /// </summary>
    readonly string keyStore = Directory.CreateTempSubdirectory().FullName;
    readonly string blobs = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        Directory.Delete(keyStore, true);
        Directory.Delete(blobs, true);
    }

    JsonElement Run(string action, string context = "ספרייה", string? secret = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Program.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["XDG_DATA_HOME"] = keyStore;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(JsonSerializer.Serialize(new { action, context, directory = blobs, secret }));
        process.StandardInput.Close();
        // Clone detaches the element from the parsed document so it stays usable after return.
        return JsonDocument.Parse(process.StandardOutput.ReadToEnd()).RootElement.Clone();
    }

    /// <summary>
    /// Expected blob name: uppercase hex SHA-256 of the UTF-8 context, plus ".json".
    /// </summary>
    string BlobPath(string context) => Path.Combine(blobs, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context))) + ".json");

    [Fact]
    public void StatusAnswersTrue() => Assert.True(Run("status").GetProperty("value").GetBoolean());

    [Fact]
    public void EnrollWritesTheContextsBlob()
    {
        Assert.True(Run("enroll", secret: "x").GetProperty("value").GetBoolean());
        Assert.True(File.Exists(BlobPath("ספרייה")));
    }

    [Fact]
    public void UnlockGivesBackTheSecret()
    {
        Run("enroll", secret: "סוד ✓");
        Assert.Equal("סוד ✓", Run("unlock").GetProperty("value").GetString());
    }

    [Fact]
    public void ForgetRemovesBlobAndKey()
    {
        Run("enroll", secret: "x");
        Assert.True(Run("forget").GetProperty("value").GetBoolean());
        Assert.False(File.Exists(BlobPath("ספרייה")));
        Assert.Equal("Windows Hello לא אישר פתיחה. ניתן להשתמש בסיסמת הספרייה.", Run("unlock").GetProperty("error").GetString());
    }

    [Fact]
    public void FailuresAnswerAnErrorAndNoSecret()
    {
        Run("enroll", secret: "x");
        Run("enroll", "אחרת", "y");
        Assert.Equal("Unknown action", Run("rename").GetProperty("error").GetString());

        // A blob copied under another context's name must not unlock there.
        File.Copy(BlobPath("ספרייה"), BlobPath("אחרת"), true);
        Assert.False(Run("unlock", "אחרת").TryGetProperty("value", out _));

        var altered = JsonNode.Parse(File.ReadAllText(BlobPath("ספרייה")))!;
        // Replacing the nonce with 12 zero bytes alters the stored data, so unlock must also give
        // no value.
        altered["nonce"] = Convert.ToBase64String(new byte[12]);
        File.WriteAllText(BlobPath("ספרייה"), altered.ToJsonString());
        Assert.False(Run("unlock").TryGetProperty("value", out _));

        // With the blob gone but the key kept, the error differs from the one seen after forget.
        File.Delete(BlobPath("ספרייה"));
        Assert.Equal("יש להפעיל תחילה Windows Hello בהגדרות הספרייה במכשיר הזה.", Run("unlock").GetProperty("error").GetString());
    }
}
