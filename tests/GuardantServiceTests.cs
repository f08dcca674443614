/*
 * Runs GuardantService against JSON licence records written into a per-test store folder, which
 * the grdlic layer finds through the environment variable named by GrdlicApi.StoreVariable. The
 * constructor creates the folder and sets the variable, and Dispose clears the variable and
 * deletes the folder; because xUnit builds a new instance for each test, every test starts with an
 * empty store. Helpers build dongle records, write them under chosen names and create answer
 * wrappers. The tests cover key listing and details, activation-request zips, rehost files, local
 * removal, server refusals, localised messages and server-URL parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using grdlic;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WELBETOR.Activation.Tests
{
    /// <summary>
    /// Runs GuardantService as the windows call it, over a licence store of its own (the SDK
    /// stand-in reads the folder that GRDLIC_STORE names). Each test gets a fresh store.
    /// </summary>
    public class GuardantServiceTests : IDisposable
    {
        /// <summary>
        /// Codes of the two vendors the default listing includes; a key with any other code, as in
        /// 4-foreign, appears only when includeAllVendors is true.
        /// </summary>
        private const uint CurrentVendor = 0x4AD1AE37;
        private const uint LegacyVendor = 0xB4ED1B9E;
        private const uint SignDongleId = 0x12345678;
        private const uint BrokenSoftwareId = 2002;
        private const uint LegacyDongleId = 0x0000AAAA;
        private const uint ForeignDongleId = 0x0000BBBB;
        /// <summary>
        /// A serial that CheckSerialNumberFormat accepts; other tests alter it by dropping groups
        /// or by replacing the last character with a non-alphanumeric one.
        /// </summary>
        private const string GoodSerial = "ABC123-DEF456-GHI789-JKL012-MNO345";

        private readonly string _dir;
        private readonly string _store;

        public GuardantServiceTests()
        {
            // The GUID suffix gives each instance its own folder, so stores of different tests
            // never share files.
            _dir = Path.Combine(Path.GetTempPath(), "grdlic-tests-" + Guid.NewGuid().ToString("N"));
            _store = Path.Combine(_dir, "store");
            Directory.CreateDirectory(_store);
            Environment.SetEnvironmentVariable(GrdlicApi.StoreVariable, _store);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(GrdlicApi.StoreVariable, null);
            Directory.Delete(_dir, true);
        }

        private static JObject Dongle(uint dongleId, uint vendor)
        {
            // The unchecked casts let uint values above int.MaxValue, such as LegacyVendor, go
            // into the JSON as negative ints. The VendorPublicCode assertions show they read back
            // as the original uint values. licenseId is the dongle id plus one and is stored
            // uncast.
            return new JObject
            {
                ["isBroken"] = 0,
                ["dongleInfo"] = new JObject { ["dongleId"] = unchecked((int)dongleId), ["dongleModel"] = (int)DongleModel.GRD_DONGLE_MODEL_SIGN },
                ["licenseInfo"] = new JObject
                {
                    ["licenseId"] = dongleId + 1,
                    ["vendorPublicCode"] = unchecked((int)vendor),
                    ["products"] = new JArray(new JObject
                    {
                        ["number"] = 1, ["name"] = "CAD", ["featuresCount"] = 1,
                        ["features"] = new JArray(new JObject { ["number"] = 7, ["name"] = "Modeling", ["maxRunCounter"] = 5 })
                    })
                },
                ["flagsAsFields"] = new JObject()
            };
        }

        private void Store(string name, JObject license)
        {
            // The numeric prefixes of the names used by StoreInstalledKeys match the order in
            // which the listing test expects the keys.
            File.WriteAllText(Path.Combine(_store, name + ".json"), license.ToString());
        }

        // A current-vendor Sign dongle, a broken software licence without dongleInfo, a legacy
        // key, a foreign vendor's key and a second report of the Sign dongle.
        private void StoreInstalledKeys()
        {
            Store("1-sign", Dongle(SignDongleId, CurrentVendor));
            // A broken record keeps its id, model and vendor code at top level instead of under
            // dongleInfo and licenseInfo. The listing still reports it, as a software key with
            // IsBroken set.
            Store("2-broken", new JObject
            {
                ["isBroken"] = 1, ["licenseId"] = BrokenSoftwareId,
                ["dongleModel"] = (int)DongleModel.GRD_DONGLE_MODEL_DL, ["publicCode"] = unchecked((int)CurrentVendor)
            });
            Store("3-legacy", Dongle(LegacyDongleId, LegacyVendor));
            Store("4-foreign", Dongle(ForeignDongleId, 0x11111111));
            // Same id as 1-sign; the listing test expects this dongle to appear only once.
            Store("5-duplicate", Dongle(SignDongleId, CurrentVendor));
        }

        private static List<KeyInfo> GetKeys(bool includeAllVendors = false)
        {
            var keys = new List<KeyInfo>();
            // includeAllVendors defaults to false here, so only the two known vendors are listed.
            GuardantService.GetKeys(keys, includeAllVendors: includeAllVendors);
            return keys;
        }

        private string WriteWrapper(string type)
        {
            string path = Path.Combine(_dir, type + ".v2c");
            // Type decides how ApplyV2C treats the file, Id names the Sign dongle, and Data holds
            // one Base64 blob.
            File.WriteAllText(path, new JObject
            {
                ["Type"] = type, ["Id"] = SignDongleId,
                ["Data"] = new JArray(Convert.ToBase64String(Encoding.ASCII.GetBytes("licence")))
            }.ToString());
            return path;
        }

        [Fact]
        public void InstalledKeysAreListedOnceForKnownVendors()
        {
            StoreInstalledKeys();

            var keys = GetKeys();

            // Three keys: the duplicate Sign record is collapsed and the foreign vendor's key is
            // left out.
            Assert.Equal(new[] { SignDongleId, BrokenSoftwareId, LegacyDongleId }, keys.Select(k => (uint)k.Id));
            Assert.Equal(new[] { true, false, true }, keys.Select(k => k.IsHardware));
            Assert.Equal(new[] { false, true, false }, keys.Select(k => k.IsBroken));
            Assert.Equal(new[] { false, false, true }, keys.Select(k => k.IsLegacyKey));
            Assert.Equal(new[] { CurrentVendor, CurrentVendor, LegacyVendor }, keys.Select(k => k.VendorPublicCode));

            // With all vendors included, the foreign key shows up with its own vendor code.
            Assert.Contains(GetKeys(includeAllVendors: true), k => k.Id == ForeignDongleId && k.VendorPublicCode == 0x11111111);
        }

        [Fact]
        public void KeyDetailsListProductsAndFeatures()
        {
            StoreInstalledKeys();

            var products = GuardantService.GetKeyInfo(SignDongleId, true);

            var product = Assert.Single(products);
            Assert.Equal("CAD", product.Name);
            var feature = Assert.Single(product.Features);
            Assert.Equal(7, feature.Number);
            Assert.Equal("Modeling", feature.Name);
            // An id that no stored record has yields null rather than an empty list.
            Assert.Null(GuardantService.GetKeyInfo(0x0BADF00D, true));
        }

        [Fact]
        public void ActivationRequestHoldsHostAndDongleEntriesThatReadBack()
        {
            Store("1-sign", Dongle(SignDongleId, CurrentVendor));
            string zipPath = Path.Combine(_dir, "request.c2v.zip");

            string machine = Environment.MachineName;
            // Disposing the ZipFile closes the archive that SaveC2V filled before it is reopened
            // for reading below.
            using (var zip = ZipFile.Create(zipPath))
                Assert.True(GuardantService.SaveC2V(zip, machine));

            string dongleEntry = Path.Combine(_dir, "dongle.c2v.json");
            using (var zip = new ZipFile(zipPath))
            {
                // Entry names join a prefix, or the dongle id as eight hex digits, with the
                // machine name; 0x12345678 gives 12345678_<machine>_GuardantSign.c2v.json.
                string hostEntry = "host_fingerptint_" + machine + ".c2v.json";
                string signEntry = "12345678_" + machine + "_GuardantSign.c2v.json";
                // The host entry comes first, then one entry for the single stored dongle.
                Assert.Equal(new[] { hostEntry, signEntry }, zip.Cast<ZipEntry>().Select(e => e.Name));
                using (var host = new StreamReader(zip.GetInputStream(zip.GetEntry(hostEntry))))
                    Assert.Equal("HostFingerprint", (string)JObject.Parse(host.ReadToEnd())["Type"]);
                using (var input = zip.GetInputStream(zip.GetEntry(signEntry)))
                using (var output = File.Create(dongleEntry))
                    input.CopyTo(output);
            }

            // The dongle entry, once copied out of the zip, reads back as a key with the same id
            // and machine name.
            var key = GuardantService.GetKeyInfoFromV2C(dongleEntry);
            Assert.Equal(SignDongleId, (uint)key.Id);
            Assert.Equal(machine, key.MachineName);
            // The request's own Type is not an answer's, so applying it is refused before install.
            Assert.Equal(Status.GRD_STATUS_INVALID_PARAMETER_VALUE, GuardantService.ApplyV2C(dongleEntry));
        }

        [Fact]
        public void ApplyingAnAnswerReachesTheLicenceServerThatRefuses()
        {
            // An answer type such as UpdateGuardantSign gets through to the licence server, which
            // refuses it; a HostFingerprint wrapper is rejected as an invalid parameter instead.
            Assert.Equal(Status.GRD_STATUS_LICENSE_SERVER_REFUSED, GuardantService.ApplyV2C(WriteWrapper("UpdateGuardantSign")));
            Assert.Equal(Status.GRD_STATUS_INVALID_PARAMETER_VALUE, GuardantService.ApplyV2C(WriteWrapper("HostFingerprint")));
        }

        [Fact]
        public void OnlineActivationChecksTheSerialAndIsRefused()
        {
            // Surrounding spaces are accepted; too few groups, or a character that is not a letter
            // or digit, fail the check.
            Assert.True(GuardantService.CheckSerialNumberFormat(" " + GoodSerial + " "));
            Assert.False(GuardantService.CheckSerialNumberFormat("ABC123-DEF456"));
            Assert.False(GuardantService.CheckSerialNumberFormat("ABC123-DEF456-GHI789-JKL012-MNO34!"));

            // A blank serial gives INVALID_OPERATION, a different status from the server refusal
            // that a well-formed serial gets.
            Assert.Equal(Status.GRD_STATUS_INVALID_OPERATION, GuardantService.ActivateOnline(" ", null, out _, out _));
            Assert.Equal(Status.GRD_STATUS_LICENSE_SERVER_REFUSED, GuardantService.ActivateOnline(GoodSerial, null, out uint licenseId, out string error));
            // On refusal the out values stay at licence id 0 and a null error text.
            Assert.Equal(0u, licenseId);
            Assert.Null(error);
        }

        [Fact]
        public void UpdateAndDeactivationReachTheServerThatRefuses()
        {
            StoreInstalledKeys();

            Assert.True(GuardantService.CheckActivationServerReachable("localhost").Success);
            Assert.Equal(Status.GRD_STATUS_LICENSE_SERVER_REFUSED, GuardantService.CheckUpdateIsAvailable(SignDongleId, "localhost"));
            Assert.Equal(Status.GRD_STATUS_LICENSE_SERVER_REFUSED, GuardantService.UpdateLicense(SignDongleId, "localhost"));
            Assert.Equal(Status.GRD_STATUS_LICENSE_SERVER_REFUSED, GuardantService.RemoveLicense(SignDongleId, "localhost"));
        }

        [Fact]
        public void RecoveryFromABackupNeedsTheFileAndAServer()
        {
            string backup = Path.Combine(_dir, "license_42_backup_20240301_140509.g2r");

            // With the file missing the result is INVALID_PARAMETER_VALUE; once the file exists, a
            // blank server gives INVALID_OPERATION and localhost gives a server refusal.
            Assert.Equal(Status.GRD_STATUS_INVALID_PARAMETER_VALUE, GuardantService.RestoreLicenseFromBackupFile(backup, "localhost"));
            File.WriteAllBytes(backup, new byte[] { 4, 2 });
            Assert.Equal(Status.GRD_STATUS_INVALID_OPERATION, GuardantService.RestoreLicenseFromBackupFile(backup, " "));
            Assert.Equal(Status.GRD_STATUS_LICENSE_SERVER_REFUSED, GuardantService.RestoreLicenseFromBackupFile(backup, "localhost"));
        }

        [Fact]
        public void RemovingABrokenKeyLocallyTakesItOffTheList()
        {
            StoreInstalledKeys();

            // A broken software key is removed from the store without a server, so it leaves the
            // list and a second removal reports LICENSE_NOT_FOUND.
            Assert.Equal(Status.GRD_STATUS_OK, GuardantService.RemoveLicenseLocally(BrokenSoftwareId));

            Assert.DoesNotContain(GetKeys(), k => k.Id == BrokenSoftwareId);
            Assert.Equal(Status.GRD_STATUS_LICENSE_NOT_FOUND, GuardantService.RemoveLicenseLocally(BrokenSoftwareId));
        }

        [Fact]
        public void RecipientFileOfStepOneCarriesTheFingerprintStepTwoReads()
        {
            string recipient = Path.Combine(_dir, "recipient.r2h.zip");

            // Step one writes this machine's fingerprint into the recipient zip; step two reads
            // the JSON back, and its first fingerprint must equal what GrdGetHostFingerprint
            // reports for empty options.
            Assert.Equal(Status.GRD_STATUS_OK, GuardantService.SaveRehostRecipientFile(recipient));

            Assert.Equal(Status.GRD_STATUS_OK, GuardantService.ExtractRecipientFingerprint(recipient, out string json));
            GrdlicApi.GrdGetHostFingerprint(out string expected, "{}");
            Assert.Equal(JObject.Parse(expected)["fingerprints"][0]["fingerprint"], JObject.Parse(json)["fingerprints"][0]["fingerprint"]);
        }

        [Fact]
        public async Task StepTwoWithAnEmptyFingerprintFailsAndWritesNothing()
        {
            string recipient = Path.Combine(_dir, "empty.r2h.zip");
            // The archive holds a fingerprint.json entry with no content, which is the input for
            // the failure path.
            using (var zip = new ZipOutputStream(File.Create(recipient)))
            {
                zip.PutNextEntry(new ZipEntry("fingerprint.json"));
                zip.CloseEntry();
            }
            string output = Path.Combine(_dir, "out.g2r");

            // Arbitrary donor bytes, also written to a file for ApplyRehostWithRecipient.
            byte[] donor = Encoding.ASCII.GetBytes("ZG9ub3I=");
            string donorFile = Path.Combine(_dir, "donor.g2r");
            File.WriteAllBytes(donorFile, donor);

            // All three step-two entry points (direct HTTP, file output and apply) must fail on
            // this recipient, and the output file must never be created.
            var status = await GuardantService.ExtractForRehostViaDirectHttp(donor, recipient, output, "localhost");

            Assert.NotEqual(Status.GRD_STATUS_OK, status);
            Assert.NotEqual(Status.GRD_STATUS_OK, GuardantService.ExtractForRehostToFileWithRecipient(donor, recipient, output, "localhost"));
            Assert.False(File.Exists(output));
            Assert.NotEqual(Status.GRD_STATUS_OK, GuardantService.ApplyRehostWithRecipient(donorFile, recipient, "localhost"));
        }

        [Fact]
        public void RemoteInstallNeedsAHostAndIsRefused()
        {
            var response = new byte[] { 1, 2, 3 };
            // A blank host is rejected with INVALID_OPERATION, while a named host gets the server
            // refusal.
            Assert.Equal(Status.GRD_STATUS_INVALID_OPERATION, GuardantService.InstallLicenseRemotely(" ", response));
            Assert.Equal(Status.GRD_STATUS_LICENSE_SERVER_REFUSED, GuardantService.InstallLicenseRemotely("cad-host", response));
        }

        [Theory]
        [InlineData("de-DE", "Der Lizenzserver hat die Anfrage abgelehnt.")]
        [InlineData("en-US", "The license server refused the request.")]
        public void NativeErrorMessagesFollowTheUiLanguage(string culture, string expected)
        {
            // The message is chosen by CurrentUICulture, so the test sets it and restores it in
            // finally so that later tests on this thread are not affected.
            var previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                Assert.Equal(expected, GuardantService.GetNativeErrorMessage(Status.GRD_STATUS_LICENSE_SERVER_REFUSED));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }

        /// <summary>
        /// http and https without a port default to 80 and 443, IPv6 hosts keep their brackets, and
        /// path, query and fragment are ignored. In these cases only srv:8080 fails, still yielding
        /// the host and port, and error is non-null exactly when parsing fails.
        /// </summary>
        [Theory]
        [InlineData("http://srv", true, "srv", 80)]
        [InlineData("srv:80", true, "srv", 80)]
        [InlineData("https://srv:443", true, "srv", 443)]
        [InlineData("srv:8080", false, "srv", 8080)]
        [InlineData("[::1]:80", true, "[::1]", 80)]
        [InlineData("https://srv/api?q=1#top", true, "srv", 443)]
        public void ServerUrlsParseToHostAndSupportedPort(string url, bool ok, string host, int port)
        {
            Assert.Equal(ok, GuardantService.TryParseServerUrl(url, out string parsedHost, out int parsedPort, out _, out string error));
            Assert.Equal(host, parsedHost);
            Assert.Equal(port, parsedPort);
            Assert.Equal(ok, error == null);
        }
    }
}
