/*
 * Gives each test its own uniquely named folder under the system temp directory. The folder is
 * created on construction and deleted with everything in it on Dispose. Helpers resolve and write
 * paths below it, and static helpers make a random Ed25519 seed and derive its encoded public key.
 */
using Org.BouncyCastle.Crypto.Parameters;

namespace BriveTor.Tests;

/// <summary>A folder of its own for one test, deleted afterwards, and a release key made for it.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brivetor-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public string Write(string relative, byte[] content)
    {
        var full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
        return full;
    }

    public string Write(string relative, string content) => Write(relative, System.Text.Encoding.UTF8.GetBytes(content));

    /// <summary>
    /// Two 16-byte GUIDs joined give the 32 bytes that an Ed25519 private key seed takes.
    /// </summary>
    public static byte[] NewSeed() => Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray();

    public static byte[] PublicKeyOf(byte[] seed) => new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();

    public void Dispose()
    {
        // An IOException while deleting is swallowed so cleanup does not fail the test; other
        // exception types still propagate.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
