/*
 * Tests for licence data: its XML and record round trips, refusal of unsigned or forged licence
 * files, the Validates rules, binding to this machine's hardware, MAC selection, feature
 * activation from options, trial days and encrypted upgrade keys. FullLicense builds a licence
 * with every part filled. By default it passes the licence through Reload, which exports it to
 * XML, adds a hardware element under the content node and loads it back, so a bound licence is
 * made the way a licence file would be. ThisPC.Instance supplies this machine's CPU, volume and
 * MAC data for the cases that must match.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Xml;
using BraneRix.Cryptography;
using Lorvitor.ComponentModel;
using Lorvitor.Licensing;
using Lorvitor.Licensing.Attributes;

namespace Security.Tests;

/// <summary>
/// Validates only while plugin-a is enabled or a trial runs.
/// </summary>
[ClassLicensing("plugin-a")]
public class LicensedPlugin { }

/// <summary>
/// Validates even on an empty licence.
/// </summary>
[RunnerLicensing]
public class RunnerType { }

/// <summary>
/// Has no licensing attribute, so it validates only while a trial runs.
/// </summary>
public class UnlicensedType { }

public class LicenseDataTests
{
    internal static LicenseData FullLicense(bool boundToThisPc = true)
    {
        var license = new LicenseData();
        // The name holds characters that XML reserves; the export test expects them inside CDATA.
        license.Info.UserName = "Ann <A&B>";
        license.Info.Company = "Shop";
        license.Info.Reference = "R7";
        license.Versions.From = new Version(1, 0);
        license.Versions.UpTo = new Version(3, 0);
        // Dates relative to today keep the licence and option 18 unexpired whenever the test runs.
        license.ExpirationDate = DateTime.Today.AddDays(30);
        // Two properties in order; later tests read them by index 0 and 1.
        license.Plugins.Enable(new AllowedPlugin("plugin-a", "Plugin A", new AssemblyProperty("seats", "4"), new AssemblyProperty("tier", "gold")));
        license.Keys.Add("key-1", "value-1");
        // Option 18 carries its own plugin, key and expiry, while option 42 is bare, so
        // ApplyOption can be seen enabling only what belongs to the applied option.
        var option = new Option(18, "EDF");
        option.Plugins.Enable(new AllowedPlugin("plugin-b", "Plugin B"));
        option.Keys.Add("key-2", "value-2");
        option.Expires = DateTime.Today.AddDays(10);
        license.Options.Add(option);
        license.Options.Add(new Option(42, "Research"));
        license.Signature = new Signature(RandomNumberGenerator.GetBytes(64), true);
        // Unbound licences are returned as built, for tests that need no hardware element.
        return boundToThisPc ? Reload(license, ThisPC.Instance) : license;
    }

    /// <summary>Exports the licence, binds it to the hardware as a licence file would, and loads it back.</summary>
    internal static LicenseData Reload(LicenseData license, HardwareInfo? pc = null)
    {
        var document = license.ToXmlDocument();
        // A null pc leaves the licence unbound, and ValidatePCLink then passes on any machine.
        pc?.ExportTo(document, (XmlElement)document.DocumentElement!.SelectSingleNode("content")!);
        // Starts from Empty and is filled only from the document.
        var loaded = LicenseData.Empty;
        loaded.Load(document);
        return loaded;
    }

    [Fact]
    public void ExportedLicenseFileLoadsBackTheSameData()
    {
        var license = FullLicense();
        var file = Path.GetTempFileName();
        try
        {
            LicenseWriter.CreateLicense(license, file, false);
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(file);
            var loaded = LicenseData.Empty;
            loaded.Load(document);
            // CompareTo returning 0 means every compared field survived the file round trip.
            Assert.Equal(0, loaded.CompareTo(license));
            // FullLicense bound the licence to this machine, and the link still holds after
            // writing and reading.
            Assert.True(loaded.ValidatePCLink());
            Assert.Equal("4", loaded.Plugins.Single().Properties[0].Value);
            Assert.Equal("value-2", loaded.Options[18].Keys["key-2"].Value);
            Assert.Contains("<![CDATA[Ann <A&B>]]>", license.ToXml());
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void RecordRoundTripKeepsTheWholeLicense()
    {
        var license = FullLicense();
        // Qualified to avoid a clash with xUnit's Record; the casts reach WriteTo and ReadFrom
        // through IDbSerializable.
        var record = new Lorvitor.ComponentModel.Record();
        ((IDbSerializable)license).WriteTo(record);
        var read = LicenseData.Empty;
        ((IDbSerializable)read).ReadFrom(record);
        Assert.Equal(0, read.CompareTo(license));
        Assert.True(read.ValidatePCLink());
        Assert.Equal("gold", read.Plugins.Single().Properties[1].Value);
        Assert.Equal("plugin-b", read.Options[18].Plugins.Single().ID);
        Assert.Equal(license.ExpirationDate, read.ExpirationDate);
    }

    [Fact]
    public void UnsignedOrForgedLicenseFilesAreRefused()
    {
        var license = FullLicense();
        // With every plugin enabled, a refusal below can only come from the signature.
        license.Plugins.EnableAll();
        try
        {
            // An empty signature still gets a file written, yet the research variant is refused
            // both directly and through LicenseManager.
            license.Signature = Signature.Empty;
            LicenseWriter.CreateLicense(license);
            Assert.True(File.Exists(LicenseReader.WritableLicenseFile));
            Assert.False(ResearchVariantLicense.IsValid);
            Assert.False(LicenseManager.IsValid(typeof(ResearchVariantLicense)));

            // Random bytes in place of a signature: also refused, and Validate throws
            // LicenseException.
            license.Signature = new Signature(RandomNumberGenerator.GetBytes(64), false);
            LicenseWriter.CreateLicense(license);
            Assert.False(ResearchVariantLicense.IsValid);
            Assert.False(LicenseManager.IsValid(typeof(ResearchVariantLicense)));
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ResearchVariantLicense)));
        }
        finally
        {
            // Removes the licence file so that later tests see no licence; the assertion after it
            // checks the refusal holds with no file at all.
            File.Delete(LicenseReader.WritableLicenseFile);
        }

        Assert.False(ResearchVariantLicense.IsValid);
    }

    [Fact]
    public void ValidatesFollowsVersionPcRunnerPluginTrialAndExpiryRules()
    {
        // A new licence has no plugins and no trial, so the plugin type fails while the runner
        // type passes.
        var license = new LicenseData();
        Assert.False(license.Validates(typeof(LicensedPlugin)));
        Assert.True(license.Validates(typeof(RunnerType)));

        license.Plugins.Enable(new AllowedPlugin("plugin-a", "Plugin A"));
        Assert.True(license.Validates(typeof(LicensedPlugin)));
        Assert.False(license.Validates(typeof(UnlicensedType)));

        // A running trial admits the unattributed type but not ResearchVariantLicense; a trial
        // that ended yesterday admits nothing.
        license.TrialExpiration = DateTime.Now.AddDays(1);
        Assert.True(license.Validates(typeof(UnlicensedType)));
        Assert.False(license.Validates(typeof(ResearchVariantLicense)));
        license.TrialExpiration = DateTime.Now.AddDays(-1);
        Assert.False(license.Validates(typeof(UnlicensedType)));

        // These cases pin the running version between the bounds: From 2.0 is too high, UpTo 1.0
        // is too low, and UpTo 1.0.1 admits it.
        license.Versions.From = new Version(2, 0);
        Assert.False(license.Validates(typeof(RunnerType)));
        license.Versions.From = new Version(1, 0);
        license.Versions.UpTo = new Version(1, 0);
        Assert.False(license.Validates(typeof(RunnerType)));
        license.Versions.UpTo = new Version(1, 0, 1);
        Assert.True(license.Validates(typeof(RunnerType)));

        // One minute past expiry is enough to fail.
        license.ExpirationDate = DateTime.Now.AddMinutes(-1);
        Assert.False(license.Validates(typeof(RunnerType)));

        // Bound to a CPU id this machine lacks, with no volume or MAC, the licence fails the link
        // and with it Validates.
        var elsewhere = Reload(new LicenseData(), new HardwareInfo("OTHER-CPU", "", new MacAddresses("")));
        Assert.False(elsewhere.ValidatePCLink());
        Assert.False(elsewhere.Validates(typeof(RunnerType)));
    }

    [Fact]
    public void PcLinkMatchesThisMachineOnly()
    {
        var pc = ThisPC.Instance;
        Assert.NotEqual(string.Empty, pc.CpuId);
        Assert.NotEqual(string.Empty, pc.HardDriveSerial);
        Assert.True(ThisPC.HasMACAddress(pc.MacAddresses.ToShortHexString()));
        Assert.True(new LicenseData().ValidatePCLink());
        Assert.True(Reload(new LicenseData(), pc).ValidatePCLink());
        // A binding by MAC alone passes when any listed address is this machine's, even one listed
        // after a foreign address.
        Assert.True(Reload(new LicenseData(), new HardwareInfo("", "", new MacAddresses("0000DEADBEEF", pc.MacAddresses.ToShortHexString()))).ValidatePCLink());
        // A foreign volume serial fails the link even when the CPU and MAC match.
        Assert.False(Reload(new LicenseData(), new HardwareInfo(pc.CpuId, "FFFFFFFF", pc.MacAddresses)).ValidatePCLink());
        // With empty CPU and volume, an unknown MAC and an empty MAC list both fail.
        Assert.False(Reload(new LicenseData(), new HardwareInfo("", "", new MacAddresses("0000DEADBEEF"))).ValidatePCLink());
        Assert.False(Reload(new LicenseData(), new HardwareInfo("", "", new MacAddresses(""))).ValidatePCLink());
    }

    /// <summary>
    /// Wireless, loopback, tunnel, an empty address, a down Ethernet adapter and two up Ethernet
    /// adapters, deliberately out of order.
    /// </summary>
    private sealed class FixedAdapters : INetworkInterfaceWrapper
    {
        public NetworkAdapter[] GetAllNetworkInterfaces() =>
        [
            new("AA0000000002", OperationalStatus.Up, NetworkInterfaceType.Wireless80211),
            new("000000000000", OperationalStatus.Up, NetworkInterfaceType.Loopback),
            new("BB0000000009", OperationalStatus.Up, NetworkInterfaceType.Tunnel),
            new("", OperationalStatus.Up, NetworkInterfaceType.Ethernet),
            new("CC0000000003", OperationalStatus.Down, NetworkInterfaceType.Ethernet),
            new("DD0000000001", OperationalStatus.Up, NetworkInterfaceType.Ethernet),
            new("AA0000000001", OperationalStatus.Up, NetworkInterfaceType.Ethernet),
        ];
    }

    [Fact]
    public void MacSelectorOrdersWiredBeforeWirelessAndSkipsLoopbackTunnelAndEmpty()
    {
        var addresses = new MacAddressSelectorImpl<FixedAdapters>().GetMACAddresses();
        // Up Ethernet adapters come first, by address (AA…01 before DD…01), then the down Ethernet
        // adapter, then wireless. Loopback, tunnel and the empty address are dropped, and the
        // short form is the first entry.
        Assert.Equal("AA0000000001;DD0000000001;CC0000000003;AA0000000002", addresses.ToString());
        Assert.Equal("AA0000000001", addresses.ToShortHexString());
    }

    [Fact]
    public void FeatureManagerActivatesFromOptions()
    {
        var features = new FeatureManager(true);
        // The true flag lists the EDF format and the research variant; false lists one feature.
        Assert.Equal([LicenseOption.FileFormatEdf, LicenseOption.ResearchVariant], features.ListFeatures().Select(feature => feature.Option));
        Assert.Single(new FeatureManager(false).ListFeatures());

        // Only the given id is activated, with the given expiry; option 99 stays inactive.
        Options Activated(int id, DateTime? expires)
        {
            var options = new Options([new Option(id, "o"), new Option(99, "inactive")]);
            options[id].Activated = true;
            options[id].Expires = expires;
            return options;
        }

        var later = DateTime.Today.AddDays(10);
        // Id 2 activates only the second feature.
        features.ActivateFeatures(Activated(2, later));
        Assert.Equal([false, true], features.ListFeatures().Select(feature => feature.IsActivated));
        // A later activation with an earlier expiry leaves the later date in place.
        features.ActivateFeatures(Activated(42, DateTime.Today.AddDays(5)));
        Assert.Equal(later, features.ListFeatures()[1].ExpirationDate);
        // An expiry in the past leaves the feature inactive, while no expiry activates it with no
        // date.
        features.ActivateFeatures(Activated(18, DateTime.Today.AddDays(-1)));
        Assert.False(features.ListFeatures()[0].IsActivated);
        features.ActivateFeatures(Activated(18, null));
        Assert.True(features.ListFeatures()[0].IsActivated);
        Assert.Null(features.ListFeatures()[0].ExpirationDate);

        var all = new FeatureManager(true);
        // Id 1 activates every listed feature with its expiry.
        all.ActivateFeatures(Activated(1, later));
        Assert.All(all.ListFeatures(), feature => Assert.Equal(later, feature.ExpirationDate));
        Assert.Contains("Active", all.ListFeatures()[0].ToString());
    }

    [Fact]
    public void TrialDaysRemaining()
    {
        var license = new LicenseData();
        // Both "no trial" and "trial already ended" report -1.
        Assert.Equal(-1, FeatureManager.TrialLicenseDaysRemaining(license));
        license.TrialExpiration = DateTime.Now.AddDays(-1);
        Assert.Equal(-1, FeatureManager.TrialLicenseDaysRemaining(license));
        // 2.6 days left is reported as 3.
        license.TrialExpiration = DateTime.Now.AddDays(2.6);
        Assert.Equal(3, FeatureManager.TrialLicenseDaysRemaining(license));
    }
}

public class UpgradeTests
{
    private static (SimpleAsymmetricKey Private, SimpleAsymmetricKey Public) KeyPair()
    {
        using var rsa = RSA.Create(1024);
        var parameters = rsa.ExportParameters(true);
        // The private key pairs the modulus with D, and the public key pairs it with the public
        // exponent.
        return (new SimpleAsymmetricKey(parameters.Modulus!, parameters.D!), new SimpleAsymmetricKey(parameters.Modulus!, parameters.Exponent!));
    }

    [Fact]
    public void EncryptedUpgradeReadsBackHardwareOptionAndExpiry()
    {
        var keys = KeyPair();
        var expires = new DateTime(2031, 5, 17);
        var encrypted = new UpgradeInfo("0242AC110002", 1000, expires).ToEncrypted(keys.Private);
        // The encrypted text ends with "-1"; changing that suffix makes FromEncrypted return null.
        Assert.EndsWith("-1", encrypted);
        var read = UpgradeInfo.FromEncrypted(encrypted, keys.Public)!;
        Assert.Equal(("0242AC110002", 1000, (DateTime?)expires), (read.Hardware, read.OptionId, read.ExpirationDate));

        // An Upgrade made without a date reads back with a null ExpirationDate.
        var standard = UpgradeInfo.FromEncrypted(new Upgrade(keys.Private, "0042AC110002", 18).Content, keys.Public)!;
        Assert.Equal(("0042AC110002", 18, (DateTime?)null), (standard.Hardware, standard.OptionId, standard.ExpirationDate));

        // A public key from another pair gives null rather than an exception.
        Assert.Null(UpgradeInfo.FromEncrypted(encrypted, KeyPair().Public));
        Assert.Null(UpgradeInfo.FromEncrypted(encrypted.Replace("-1", "-Daily"), keys.Public));
    }

    [Fact]
    public void UpgradeValidityNeedsThisMachineAndAFutureDate()
    {
        var mac = ThisPC.Instance.MacAddresses.ToShortHexString();
        // Validity needs this machine's short MAC and a date that is not past; no date counts as
        // valid.
        Assert.True(new UpgradeInfo(mac, 18).IsValid);
        Assert.True(new UpgradeInfo(mac, 18, DateTime.Today.AddDays(1)).IsValid);
        Assert.False(new UpgradeInfo(mac, 18, DateTime.Today.AddDays(-1)).IsValid);
        Assert.False(new UpgradeInfo("0000DEADBEEF", 18).IsValid);
    }

    [Fact]
    public void ExtractOptionRefusesEmptyMalformedAndForeignKeys()
    {
        // ExtractOption returns -1 for an empty key, a malformed key, and a key encrypted with an
        // unrelated pair.
        Assert.Equal(-1, LicenseUtilities.ExtractOption(""));
        Assert.Equal(-1, LicenseUtilities.ExtractOption("not-a-key"));
        var foreign = new UpgradeInfo(ThisPC.Instance.MacAddresses.ToShortHexString(), 18).ToEncrypted(KeyPair().Private);
        Assert.Equal(-1, LicenseUtilities.ExtractOption(foreign));
    }

    [Fact]
    public void ApplyOptionEnablesItsPluginsAndKeys()
    {
        var license = LicenseDataTests.FullLicense(false);
        var expires = DateTime.Today.AddDays(3);
        // Applying 18 activates it with the expiry and enables its plugin-b and key-2. Applying 7,
        // which the licence lacks, raises nothing, and 42 stays inactive.
        license.ApplyOption(18, expires);
        license.ApplyOption(7);
        Assert.True(license.Options[18].Activated);
        Assert.Equal(expires, license.Options[18].Expires);
        Assert.False(license.Options[42].Activated);
        Assert.True(license.Plugins.Enabled("plugin-b"));
        Assert.Equal("value-2", license.ReadKeyValue("key-2"));
        // A key that is not present reads as null.
        Assert.Null(license.ReadKeyValue("missing"));
    }
}
