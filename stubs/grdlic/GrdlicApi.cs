// Stand-in for the licensing SDK's .NET wrapper (assembly grdlic.dotnet). There is no device here:
// the licences on this machine are JSON files, one a licence, in the folder that the environment
// variable GRDLIC_STORE names (unset or empty: no keys). Each file holds one entry of the licence
// report. Installing a licence is the licence server's grant, which this stand-in always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace grdlic {
    public static class GrdlicApi {
        public const string StoreVariable = "GRDLIC_STORE";

        public static Status GrdGetApiVersion(out uint apiVersion, out uint major, out uint minor) {
            major = 1;
            minor = 0;
            apiVersion = (major << 16) | minor;
            return Status.GRD_STATUS_OK;
        }

        // The stand-in's native part is found beside the program, so there is nothing to set.
        public static void SetPathToNativeLib(string path) {
        }

        // Returns {"licenseCount":n,"licenses":[...]} for the stored licences that match the vendor
        // code and the visibility filter (licenseId, dongleId, dongleModel mask); none matching
        // gives GRD_STATUS_LICENSE_NOT_FOUND.
        public static Status GrdGetLicenseInfo(string visibilityJson, VendorCodes vendorCodes, out string json) {
            json = null;
            JObject visibility;
            try {
                visibility = String.IsNullOrWhiteSpace(visibilityJson) ? new JObject() : JObject.Parse(visibilityJson);
            } catch(Exception) {
                return Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
            }
            var matches = ReadStore().Where(l => MatchesVendor(l, vendorCodes) && MatchesVisibility(l, visibility)).ToList();
            if(matches.Count == 0) {
                return Status.GRD_STATUS_LICENSE_NOT_FOUND;
            }
            json = new JObject {
                ["licenseCount"] = matches.Count,
                ["licenses"] = new JArray(matches)
            }.ToString();
            return Status.GRD_STATUS_OK;
        }

        public static Status InstallLicense(byte[] license) {
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        // The fingerprint is a hash of this machine's name.
        public static Status GrdGetHostFingerprint(out string json, string visibilityJson) {
            json = new JObject {
                ["fingerprints"] = new JArray(new JObject { ["fingerprint"] = HostFingerprint() })
            }.ToString();
            return Status.GRD_STATUS_OK;
        }

        internal static string HostFingerprint() {
            using(var sha = SHA256.Create()) {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
            }
        }

        private static IEnumerable<JObject> ReadStore() {
            string store = Environment.GetEnvironmentVariable(StoreVariable);
            if(String.IsNullOrEmpty(store) || !Directory.Exists(store)) {
                return Enumerable.Empty<JObject>();
            }
            return Directory.GetFiles(store, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => JObject.Parse(File.ReadAllText(f)));
        }

        private static uint Code(JToken token) {
            return token == null || token.Type != JTokenType.Integer ? 0 : unchecked((uint)token.Value<long>());
        }

        private static bool MatchesVendor(JObject license, VendorCodes vendorCodes) {
            if(vendorCodes == null || vendorCodes.PublicCode == 0) {
                return true;
            }
            uint code = Code(license["publicCode"]);
            if(code == 0) {
                code = Code(license.SelectToken("licenseInfo.vendorPublicCode"));
            }
            return code == vendorCodes.PublicCode;
        }

        private static bool MatchesVisibility(JObject license, JObject visibility) {
            if(visibility["licenseId"] != null) {
                uint id = Code(visibility["licenseId"]);
                if(Code(license["licenseId"]) != id && Code(license.SelectToken("licenseInfo.licenseId")) != id) {
                    return false;
                }
            }
            if(visibility["dongleId"] != null && Code(license.SelectToken("dongleInfo.dongleId")) != Code(visibility["dongleId"])) {
                return false;
            }
            if(visibility["dongleModel"] != null) {
                uint model = Code(license.SelectToken("dongleInfo.dongleModel"));
                if(model == 0) {
                    model = Code(license["dongleModel"]);
                }
                if((model & Code(visibility["dongleModel"])) == 0) {
                    return false;
                }
            }
            return true;
        }
    }
}
