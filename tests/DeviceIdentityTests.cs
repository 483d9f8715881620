/*
 * Exercises FQAutoDeviceIdentity against a key store that starts empty in every test, since
 * AppData points the application data folder at a fresh temporary root. PreparePublicData takes a
 * local record path, a common record path and a consent callback. The tests drive it through first
 * creation, reuse, recovery under a new key name and a divergent local record, then probe
 * TryExisting, ReadName and AllowedName with good and malformed files. Several tests first call it
 * with two absent paths and null consent to create the main device key that later steps rely on.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

public class DeviceIdentityTests
{
    /// <summary>
    /// A well-formed recovery name for which no key is ever created, so opening it finds no key.
    /// </summary>
    const string Missing = "FQ_ADAM_V2_DEVICE_R_0123456789abcdef0123456789abcdef";

    /// <summary>
    /// A minimal record with only the header and one cng_key_name line, without device_id or public
    /// blob.
    /// </summary>
    static string Record(string name) { return "FQ_V2_PUBLIC_ID_V1\ncng_key_name=" + name + "\n"; }

    static string Write(AppData app, string file, string text)
    {
        string path = Path.Combine(app.Root, file);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Returns the fixed answer and first runs asked, when given, so a test can tell whether
    /// consent was requested.
    /// </summary>
    static Func<bool> Consent(bool answer, Action asked = null)
    {
        return delegate { if (asked != null) asked(); return answer; };
    }

    [Fact]
    public void FirstInstallCreatesTheDeviceKeyAndReusesItAfterwards()
    {
        using (AppData app = new AppData(terminals: false))
        {
            string local = Path.Combine(app.Root, "local.txt"), common = Path.Combine(app.Root, "common.txt");
            // Creating the first key must not ask for consent, so this callback fails the test if
            // it is called.
            Func<bool> never = delegate { throw new Exception("consent asked"); };
            string record = FQAutoDeviceIdentity.PreparePublicData(local, common, never);
            // Group 1 is the device id; group 2 holds 144 hex digits, the 72 bytes of the exported
            // public blob.
            Match m = Regex.Match(record, "^FQ_V2_PUBLIC_ID_V1\ncng_key_name=FQ_ADAM_V2_DEVICE\ndevice_id=ELLADEX-([0-9a-f]{64})\np256_public_blob_hex=([0-9a-f]{144})\n$");
            Assert.True(m.Success, record);
            byte[] blob = Enumerable.Range(0, 72).Select(i => Convert.ToByte(m.Groups[2].Value.Substring(i * 2, 2), 16)).ToArray();
            // The device id must be the lowercase hex SHA-256 of that blob.
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(m.Groups[1].Value, BitConverter.ToString(sha.ComputeHash(blob)).Replace("-", "").ToLowerInvariant());

            File.WriteAllText(local, record);
            // With the record on disk, the stored key is reused; creating it again would fail
            // because the name exists.
            Assert.Equal(record, FQAutoDeviceIdentity.PreparePublicData(local, common, never));
        }
    }

    [Fact]
    public void MissingKeyIsRecoveredOnlyWithConsentAndKeepsTheOthers()
    {
        using (AppData app = new AppData(terminals: false))
        {
            string device = FQAutoDeviceIdentity.PreparePublicData(Path.Combine(app.Root, "none"), Path.Combine(app.Root, "none"), null);
            string local = Write(app, "local.txt", Record(Missing)), common = Path.Combine(app.Root, "common.txt");
            bool asked = false;
            // Refused consent throws this message, and only after the callback ran.
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => FQAutoDeviceIdentity.PreparePublicData(local, common, Consent(false, () => asked = true)));
            Assert.True(asked);
            Assert.Equal("Recuperacao cancelada. Nenhuma chave foi excluida.", refused.Message);

            // With consent, a key is created under a fresh recovery name instead of the missing
            // one.
            string recovered = FQAutoDeviceIdentity.PreparePublicData(local, common, Consent(true));
            string name = FQAutoDeviceIdentity.ReadName(Write(app, "recovered.txt", recovered));
            Assert.Matches("^FQ_ADAM_V2_DEVICE_R_[0-9a-f]{32}$", name);
            Assert.NotEqual(Missing, name);

            // The recovery key that the common file names is reused, and no key was deleted.
            File.WriteAllText(common, recovered);
            Assert.Equal(recovered, FQAutoDeviceIdentity.PreparePublicData(local, common, Consent(true)));
            // The main key created at the start still opens and rebuilds the same record.
            Assert.Equal(device, FQAutoDeviceIdentity.TryExisting(Write(app, "device.txt", device)));
        }
    }

    [Fact]
    public void LocalRecordThatDiffersFromItsKeyNeedsConsent()
    {
        using (AppData app = new AppData(terminals: false))
        {
            string record = FQAutoDeviceIdentity.PreparePublicData(Path.Combine(app.Root, "none"), Path.Combine(app.Root, "none"), null);
            // Names the main key but carries a device_id that is not the key's.
            string local = Write(app, "local.txt", Record(FQAutoDeviceIdentity.KeyName) + "device_id=ELLADEX-00\n");
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => FQAutoDeviceIdentity.PreparePublicData(local, local, Consent(false)));
            Assert.Equal("Identidade local divergente. Recuperacao cancelada.", refused.Message);
            // With consent, the record is rebuilt from the existing key and matches the first
            // exactly.
            Assert.Equal(record, FQAutoDeviceIdentity.PreparePublicData(local, local, Consent(true)));
        }
    }

    [Fact]
    public void TryExistingOnlyReturnsTheRecordOfAnExistingKey()
    {
        using (AppData app = new AppData(terminals: false))
        {
            string record = FQAutoDeviceIdentity.PreparePublicData(Path.Combine(app.Root, "none"), Path.Combine(app.Root, "none"), null);
            // A minimal file naming an existing key is enough; null follows for an absent file, a
            // missing header, or a name with no key.
            Assert.Equal(record, FQAutoDeviceIdentity.TryExisting(Write(app, "ok.txt", Record(FQAutoDeviceIdentity.KeyName))));
            Assert.Null(FQAutoDeviceIdentity.TryExisting(Path.Combine(app.Root, "absent.txt")));
            Assert.Null(FQAutoDeviceIdentity.TryExisting(Write(app, "bad.txt", "cng_key_name=FQ_ADAM_V2_DEVICE\n")));
            Assert.Null(FQAutoDeviceIdentity.TryExisting(Write(app, "gone.txt", Record(Missing))));
        }
    }

    [Fact]
    public void RecordFilesAndKeyNamesFollowTheirRules()
    {
        using (AppData app = new AppData(terminals: false))
        {
            // cng_key_name need not follow the header directly, and ReadName returns the name
            // without checking that its key exists.
            Assert.Equal(Missing, FQAutoDeviceIdentity.ReadName(Write(app, "a.txt", "FQ_V2_PUBLIC_ID_V1\ndevice_id=x\ncng_key_name=" + Missing + "\n")));
            Assert.Null(FQAutoDeviceIdentity.ReadName(Write(app, "b.txt", "FQ_V2_PUBLIC_ID_V2\ncng_key_name=FQ_ADAM_V2_DEVICE\n")));
            // A second cng_key_name line rejects the file even when both lines name the same key.
            Assert.Null(FQAutoDeviceIdentity.ReadName(Write(app, "c.txt", Record(FQAutoDeviceIdentity.KeyName) + "cng_key_name=FQ_ADAM_V2_DEVICE\n")));
            Assert.Null(FQAutoDeviceIdentity.ReadName(Write(app, "d.txt", Record("OTHER_KEY"))));
        }
        // The recovery suffix must be exactly 32 lowercase hex digits: uppercase, a g, 31 digits
        // and 33 digits all fail, and so does null.
        Assert.False(FQAutoDeviceIdentity.AllowedName("FQ_ADAM_V2_DEVICE_R_0123456789ABCDEF0123456789abcdef"));
        Assert.False(FQAutoDeviceIdentity.AllowedName("FQ_ADAM_V2_DEVICE_R_0123456789abcdeg0123456789abcdef"));
        Assert.False(FQAutoDeviceIdentity.AllowedName("FQ_ADAM_V2_DEVICE_R_0123456789abcdef0123456789abcde"));
        Assert.False(FQAutoDeviceIdentity.AllowedName("FQ_ADAM_V2_DEVICE_R_0123456789abcdef0123456789abcdef0"));
        Assert.False(FQAutoDeviceIdentity.AllowedName(null));
    }
}
