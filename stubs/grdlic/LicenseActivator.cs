// Stand-in for the licensing SDK's .NET wrapper (assembly grdlic.dotnet): the client of the
// vendor's activation server. Requests are built from this machine's fingerprint; the server
// itself is a licence server, and this stand-in's always refuses: every call that grants, renews
// or moves a licence returns GRD_STATUS_LICENSE_SERVER_REFUSED.
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace grdlic {
    public class LicenseActivator {
        // No connection is made: the refusals below are this stand-in server's answers.
        public LicenseActivator(string host, ushort port) {
        }

        public Status CreateActivationRequest(out byte[] request) {
            request = Request(new JObject { ["request"] = "activation" });
            return Status.GRD_STATUS_OK;
        }

        // An update request is only made for a licence in the local store.
        public Status CreateUpdateRequest(uint licenseId, out byte[] request) {
            request = null;
            if(GrdlicApi.GrdGetLicenseInfo("{\"dongleId\": " + licenseId + "}", null, out _) != Status.GRD_STATUS_OK
                && GrdlicApi.GrdGetLicenseInfo("{\"licenseId\": " + licenseId + "}", null, out _) != Status.GRD_STATUS_OK) {
                return Status.GRD_STATUS_LICENSE_NOT_FOUND;
            }
            request = Request(new JObject { ["request"] = "update", ["licenseId"] = licenseId });
            return Status.GRD_STATUS_OK;
        }

        public Status Activate(string serialNumber, CustomerInfo customerInfo, out uint licenseId) {
            licenseId = 0;
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        public Status Update(uint licenseId) {
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        public Status Remove(uint licenseId) {
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        public Status CheckUpdateIsAvailable(uint licenseId) {
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        public Status LicenseExtractForRehost(uint licenseId, out byte[] donorLicense) {
            donorLicense = null;
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        public Status LicenseRehost(byte[] donorLicense) {
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        public Status SendRehostRequest(byte[] donorLicense, string recipientFingerprint, out byte[] recipientLicense) {
            recipientLicense = null;
            return Status.GRD_STATUS_LICENSE_SERVER_REFUSED;
        }

        private static byte[] Request(JObject request) {
            request["fingerprint"] = GrdlicApi.HostFingerprint();
            return Encoding.UTF8.GetBytes(request.ToString());
        }
    }
}
