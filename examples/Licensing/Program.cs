// Lorvitor.Licensing in short: a licence file, the features, this PC, and an online activation.
// Usage: Licensing <server address> <server public key file> [licence key]
using System.Xml;
using Lorvitor.Licensing;
using Lorvitor.Licensing.Attributes;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Licensing <server address> <server public key file> [licence key]");
    return 2;
}

var license = new LicenseData();
license.Info.UserName = "Example User";
license.Info.Company = "Example Company";
license.ExpirationDate = DateTime.Today.AddYears(1);
license.Plugins.Enable(new AllowedPlugin("f4d10488-0c99-481b-9a9b-3521a44160e4", "Research variant"));
LicenseWriter.CreateLicense(license);

var document = new XmlDocument { PreserveWhitespace = true };
document.Load(LicenseReader.WritableLicenseFile);
var loaded = LicenseData.Empty;
loaded.Load(document);
Console.WriteLine($"Licence {loaded.ID}: {loaded.Info}, expires {loaded.ExpirationDate:yyyy-MM-dd}");
// The file carries no signature made with the issuer's key, so the check refuses it.
Console.WriteLine($"Research variant licensed: {ResearchVariantLicense.IsValid}");

foreach (var feature in new FeatureManager(true).ListFeatures())
    Console.WriteLine($"Feature: {feature}");

var pc = ThisPC.Instance;
Console.WriteLine($"This PC: cpu {pc.CpuId}, disk {pc.HardDriveSerial}, mac {pc.MacAddresses}");

var configuration = new LicenseConfiguration(args[0], File.ReadAllText(args[1]));
var journal = Path.Combine(Path.GetTempPath(), "lorvitor-example", LicenseLimits.JournalFileName);
using var session = new SubscriptionSession(new LicenseClient(configuration, DeviceIdentity.OpenWindows(journal)));
try
{
    await session.ActivateAsync(args.Length > 2 ? args[2] : string.Empty);
    Console.WriteLine("Activated.");
}
catch (LicenseDeniedException denied)
{
    Console.WriteLine($"Refused ({denied.Code}): {denied.Message}");
}

Console.WriteLine($"Status: {session.Status}");
return 0;
