using grdlic;
using ICSharpCode.SharpZipLib.Zip;
using WELBETOR.Activation.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using static grdlic.GrdlicApi;

namespace WELBETOR.Activation {
    internal static class GuardantService {
        /// <summary>
        /// The property names match the native JSON fields, so Newtonsoft can fill this class from
        /// the license report.
        /// </summary>
        private class DongleInfo {
            public int dongleId { get; set; }
            public DongleModel dongleModel { get; set; }
            public int firmwareState { get; set; }
            public int typeFlags { get; set; }
            public GrdDriverType driverType { get; set; }
        }

        /// <summary>
        /// JSON wrapper of a C2V/V2C license buffer used for key identification.
        /// Data holds the Base64 encoded buffer split into lines of 72 characters.
        /// </summary>
        private class C2VJson {
            /// <summary>
            /// These defaults apply when a field is missing from the file. For example, a file
            /// without Id reads as Id 0.
            /// </summary>
            public string Type = "Unknown";
            public uint Id = 0;
            public string HexId { get; set; }
            public string MachineName = String.Empty;
            public List<string> Data = new List<string>();

            [JsonIgnore]
            public grdlic.DongleModel? DongleModel {
                get {
                    // A null or empty Type gives no model, which callers treat as "not a dongle
                    // answer".
                    if(String.IsNullOrEmpty(Type)) { return null; }
                    // Type names are compared without regard to case, so "createguardantdl" also
                    // maps to DL.
                    if(Type.Equals("CreateGuardantDL", StringComparison.CurrentCultureIgnoreCase) 
                        || Type.Equals("UpdateGuardantDL", StringComparison.CurrentCultureIgnoreCase)) {
                        return grdlic.DongleModel.GRD_DONGLE_MODEL_DL;
                    } else if(Type.Equals("CreateGuardantSign", StringComparison.CurrentCultureIgnoreCase)
                        || Type.Equals("UpdateGuardantSign", StringComparison.CurrentCultureIgnoreCase)) {
                        return grdlic.DongleModel.GRD_DONGLE_MODEL_SIGN;
                    }
                    return null;
                }
            }
        }

        private class LicenseFlags {
            public bool inaccessible { get; set; }
            public bool isTrial { get; set; }
            public bool isVtcEnabled { get; set; }
            public bool isVtcSupported { get; set; }
            public bool timerError { get; set; }
        }

        private class Feature {
            public int number { get; set; }
            public int flags { get; set; }
            public int remoteMode { get; set; }
            public int consumptionMode { get; set; }
            public long validFromDate { get; set; }
            public long validUpToDate { get; set; }
            public long restOfLifeTime { get; set; }
            public int maxRunCounter { get; set; }
            public int maxConcurrentResource { get; set; }
            public int currentRunCounterValue { get; set; }
            public string name { get; set; }
        }

        private class Product {
            public int number { get; set; }
            public int modification { get; set; }
            public int flags { get; set; }
            public int featuresCount { get; set; }
            public string name { get; set; }
            public List<Feature> features { get; set; }
        }

        private class LicenseInfo {
            public long currentUpdate { get; set; }
            public int flags { get; set; }
            public int freeMemory { get; set; }
            public long licenseId { get; set; }
            public int vendorPublicCode { get; set; }
            public int productsCount { get; set; }
            public string vendorCompanyName { get; set; }
            public string customerFirstName { get; set; }
            public string customerLastName { get; set; }
            public string customerEmail { get; set; }
            public List<Product> products { get; set; }
        }

        /// <summary>
        /// isBroken is an int, and any non-zero value counts as broken. licenseId is nullable
        /// because some entries do not carry it.
        /// </summary>
        private class License {
            public int isBroken { get; set; }
            public int? licenseId { get; set; }
            public DongleInfo dongleInfo { get; set; }
            public LicenseInfo licenseInfo { get; set; }
            public int flags { get; set; }
            public LicenseFlags flagsAsFields { get; set; }
            public int dongleModel { get; set; }
            public int publicCode { get; set; }
        }

        /// <summary>
        /// This is the top level of the GrdGetLicenseInfo JSON, and the license list inside it may
        /// be null.
        /// </summary>
        private class Root {
            public int licenseCount { get; set; }
            public List<License> licenses { get; set; }
        }

        /// <summary>
        /// The values are bit flags, so one firmwareState integer can carry several of them at
        /// once.
        /// </summary>
        [Flags]
        private enum GrdFirmwareState {
            GRD_FIRMWARE_STATE_OK = 0x00000000,
            GRD_FIRMWARE_STATE_CRC_ERROR = 0x00000001,
            GRD_REMOTE_UPDATE_MODE_ON = 0x00000002,
            GRD_FIRMWARE_STATE_TIMER_FREQUENCY_ERROR = 0x00000004,
            GRD_FIRMWARE_STATE_TIMER_INTEGRITY_ERROR = 0x00000008,
            GRD_FIRMWARE_STATE_TIMER_BATTERY_ERROR = 0x00000010,
            GRD_FIRMWARE_STATE_TIMER_COMMINICATION_ERROR = 0x00000020,
            GRD_FIRMWARE_STATE_TIMER_STOPPED = 0x00000040,
            GRD_FIRMWARE_STATE_VTC_RUNNING = 0x00000080,
        }

        /// <summary>
        /// This groups the firmware states that make a hardware key unusable. It is used by
        /// ApplyV2C after installation.
        /// </summary>
        private const GrdFirmwareState _firmwareStateBadFlags =
            GrdFirmwareState.GRD_FIRMWARE_STATE_CRC_ERROR
            | GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_FREQUENCY_ERROR
            | GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_INTEGRITY_ERROR
            | GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_BATTERY_ERROR
            | GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_COMMINICATION_ERROR
            | GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_STOPPED;

        /// <summary>
        /// These are the language codes passed to GrdGetErrorMessage.
        /// </summary>
        private const int GRD_LANG_EN = 0;
        private const int GRD_LANG_DE = 2;

        // Returned by GrdLicenseCheckIsNotBanned when the licenseId is banned on the activation server.
        private const int GRD_STATUS_LICENSE_IS_BANNED = 26;

        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "GrdLicenseSendRehostRequest")]
        private static extern int GrdLicenseSendRehostRequest(
            [MarshalAs(UnmanagedType.LPStr)] string host,
            uint port,
            byte[] donorLicense,
            uint donorLicenseSize,
            [MarshalAs(UnmanagedType.LPStr)] string recipientHardwareFingerprint,
            out IntPtr recipientLicense,
            out uint recipientLicenseSize);

        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GrdFree")]
        private static extern void GrdFree(IntPtr ptr);

        // Direct P/Invoke that installs a license buffer.
        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "GrdLicenseInstall")]
        private static extern int GrdLicenseInstall(
            byte[] license,
            uint licenseSize);

        // P/Invoke for getting localized error messages from the Guardant API.
        // lang: 0 = English, 2 = German
        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "GrdGetErrorMessage")]
        private static extern int GrdGetErrorMessage(
            int errorCode,
            int lang,
            StringBuilder msgBuf,
            uint msgBufSize);

        // Checks whether the given licenseId is banned on the activation server.
        // Returns GRD_STATUS_OK (0) if not banned,
        // GRD_STATUS_LICENSE_IS_BANNED (26) if banned,
        // or another error status when the check cannot be performed.
        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "GrdLicenseCheckIsNotBanned")]
        private static extern int GrdLicenseCheckIsNotBanned(uint licenseId, string host, uint port);

        /// <summary>
        /// Returns a localized error message for the given status code, or null on failure.
        /// German UI culture -> language 2, otherwise language 0.
        /// </summary>
        public static string GetNativeErrorMessage(Status status)
        {
            // OK has no message, so null is returned without calling the DLL.
            if (status == Status.GRD_STATUS_OK)
                return null;
            try
            {
                // Only a German UI culture selects German. Every other culture, including other
                // German-speaking variants that report "de", gets the same code, and all non-"de"
                // cultures get English.
                int lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
                    ? GRD_LANG_DE
                    : GRD_LANG_EN;
                // The capacity passed to the DLL is the size of this buffer, which is 1024
                // characters.
                var sb = new StringBuilder(1024);
                int rc = GrdGetErrorMessage((int)status, lang, sb, (uint)sb.Capacity);
                // Both a non-zero return code and an empty message count as failure, and the
                // method then returns null.
                if (rc == 0 && sb.Length > 0)
                    return sb.ToString();
                AppLog.Info($"GetNativeErrorMessage: GrdGetErrorMessage({status}) returned {(Status)rc}");
            }
            catch (Exception ex)
            {
                AppLog.Info($"GetNativeErrorMessage exception: {ex.GetType().Name}: {ex.Message}");
            }
            return null;
        }

        public enum BannedCheckResult
        {
            /// <summary>License is not banned - safe to proceed.</summary>
            NotBanned,
            /// <summary>License is banned on the activation server.</summary>
            Banned,
            /// <summary>Check could not be performed (e.g. activation server unreachable).</summary>
            CheckFailed
        }

        /// <summary>
        /// Checks whether a given licenseId has been banned on the activation server.
        /// If the check cannot be performed, returns CheckFailed (callers should proceed anyway).
        /// </summary>
        public static BannedCheckResult CheckLicenseBanned(uint licenseId, string serverUrl = null)
        {
            try
            {
                ParseServerUrl(serverUrl, out string host, out int port);
                // Port is always 80 or 443 after ParseServerUrl, so the uint cast cannot wrap.
                int status = GrdLicenseCheckIsNotBanned(licenseId, host, (uint)port);
                if (status == (int)Status.GRD_STATUS_OK)
                    return BannedCheckResult.NotBanned;
                // Only status 26 means banned. Every other non-OK status, and any exception, gives
                // CheckFailed.
                if (status == GRD_STATUS_LICENSE_IS_BANNED)
                    return BannedCheckResult.Banned;
                // Any other status is treated as "check failed - but proceed anyway"
                AppLog.Info($"CheckLicenseBanned({licenseId}): check failed with {(Status)status} - proceeding anyway");
                return BannedCheckResult.CheckFailed;
            }
            catch (Exception ex)
            {
                AppLog.Info($"CheckLicenseBanned({licenseId}) exception: {ex.GetType().Name}: {ex.Message} - proceeding anyway");
                return BannedCheckResult.CheckFailed;
            }
        }

        /// <summary>
        /// Offline serial-number format check (no network).
        /// Returns false when the string is empty or the format is rejected;
        /// returns true when the check itself cannot be performed.
        /// </summary>
        public static bool CheckSerialNumberFormat(string serialNumber)
        {
            // A null, empty or whitespace-only serial is rejected without calling the DLL.
            if (string.IsNullOrWhiteSpace(serialNumber))
                return false;
            try
            {
                // The serial is trimmed before the check, so surrounding whitespace never causes a
                // rejection.
                int status = GrdLicenseCheckSerialNumberFormat(serialNumber.Trim());
                return status == (int)Status.GRD_STATUS_OK;
            }
            catch (Exception ex)
            {
                AppLog.Info($"CheckSerialNumberFormat exception: {ex.GetType().Name}: {ex.Message} - proceeding anyway");
                // When the check itself cannot run, the serial is accepted. Only a rejection from
                // a check that actually ran blocks the caller.
                return true;
            }
        }

        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "GrdLicenseCheckSerialNumberFormat")]
        private static extern int GrdLicenseCheckSerialNumberFormat(string serialNumber);

        /// <summary>
        /// Installs a license answer on a remote Control Center.
        /// Sends a visibility filter {"controlCenter":{"hostName":["hostName"], ...}}
        /// so the DLL can find the target Control Center.
        /// </summary>
        /// <returns>Status of the installation operation</returns>
        public static Status InstallLicenseRemotely(string targetHost, byte[] response)
        {
            // Empty input is rejected before the native call, so the DLL never receives a
            // zero-length buffer.
            if (string.IsNullOrWhiteSpace(targetHost) || response == null || response.Length == 0)
                return Status.GRD_STATUS_INVALID_OPERATION;
            try
            {
                // Backslashes are escaped before quotes. If the order were reversed, the backslash
                // added in front of a quote would be doubled again. For example, a"b becomes a\"b.
                string escapedHost = targetHost.Trim()
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"");
                const int connectTimeoutSec = 15;
                // This builds
                // {"controlCenter":{"hostName":["<host>"],"broadcastSearch":false,"connectionTimeout":15}},
                // which names exactly one Control Center and turns broadcast search off.
                string visibilityJson =
                    "{\"controlCenter\":{\"hostName\":["
                    + "\"" + escapedHost + "\""
                    + "],\"broadcastSearch\":false,\"connectionTimeout\":" + connectTimeoutSec + "}}";
                return (Status)GrdLicenseInstallRemotely(visibilityJson, response, (uint)response.Length);
            }
            catch (Exception ex)
            {
                AppLog.Info($"InstallLicenseRemotely({targetHost}) exception: {ex.GetType().Name}: {ex.Message}");
                // Exceptions from the native call are mapped to a status so that callers only have
                // to deal with Status values.
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        // Removes the given license from this machine.
        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GrdLicenseRemove")]
        private static extern int GrdLicenseRemove(uint licenseId);

        /// <summary>
        /// P/Invoke declaration for GrdLicenseInstallRemotely.
        /// The visibility parameter directs the DLL to the target Control Center.
        /// </summary>
        [DllImport("grdlic.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "GrdLicenseInstallRemotely")]
        private static extern int GrdLicenseInstallRemotely(
            [MarshalAs(UnmanagedType.LPStr)] string visibilityJson,
            byte[] response,
            uint responseSize);

        public static System.Version GetApiVersion() {
            // All three catch blocks rethrow after logging. A missing DLL or a wrong architecture
            // therefore still reaches the caller, and GetKeys relies on that to stop early.
            try {
                var status = GrdlicApi.GrdGetApiVersion(out _, out var apiVerMajor, out var apiVerMinor);
                AppLog.Info($"GetApiVersion: Status={status}, Major={apiVerMajor}, Minor={apiVerMinor}");
                if(status == Status.GRD_STATUS_OK) {
                    // The native outputs are narrowed to int for System.Version, and only major
                    // and minor are kept.
                    return new System.Version((int)apiVerMajor, (int)apiVerMinor);
                }
                AppLog.Info($"GetApiVersion: Failed with status {status}");
                return null;
            } catch (DllNotFoundException ex) {
                AppLog.Info($"GetApiVersion: DllNotFoundException - {ex.Message}");
                throw; // Re-throw to allow caller to handle
            } catch (BadImageFormatException ex) {
                AppLog.Info($"GetApiVersion: BadImageFormatException (architecture mismatch) - {ex.Message}");
                throw; // Re-throw to allow caller to handle
            } catch (Exception ex) {
                AppLog.Info($"GetApiVersion: Unexpected exception - {ex.GetType().Name}: {ex.Message}");
                throw; // Re-throw to allow caller to handle
            }
        }

        // Vendor code identifying the keys activated by this application.
        private const uint _currentVendorCode = 0x4AD1AE37; // = 1255255607

        /// <summary>
        /// The current vendor code alone is used, with both other codes set to 0.
        /// </summary>
        private static readonly VendorCodes _vendorCodes =
            new VendorCodes(_currentVendorCode, 0, 0);

        // Legacy vendor code of the tpsstmp plugin. Keys activated by it are still scanned
        // so that upgrading users can rehost/inspect/remove them.
        private const uint _legacyVendorCodeTpsstmp = 0xB4ED1B9E; // = 3035437982
        /// <summary>
        /// This filter is used for the scans and lookups of keys activated by the tpsstmp plugin.
        /// </summary>
        private static readonly VendorCodes _vendorCodesLegacy =
            new VendorCodes(_legacyVendorCodeTpsstmp, 0, 0);

        // Unrestricted (wildcard) filter: returns all licenses visible in the system
        // regardless of vendor code.
        private static readonly VendorCodes _vendorCodesAny = new VendorCodes(0, 0, 0);

        // Visibility filter as a JSON string {"dongleModel": 0x480, "remoteMode": 1}.
        private const string _visibility = "{\"dongleModel\": 0x480, \"remoteMode\": 1}";

        // Required for the DLL to find its native dependencies (e.g. grdlic.dll)
        static GuardantService() {
            // Use BaseDirectory (the app install folder) rather than CurrentDirectory,
            // which varies by process host and may differ from where the DLLs are installed.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            AppLog.Info("GuardantService: Setting native lib path to: " + baseDir);

            // Log whether the critical DLLs exist in the resolved directory
            string grdlicPath = Path.Combine(baseDir, "grdlic.dll");
            string grdlicDotnetPath = Path.Combine(baseDir, "grdlic.dotnet.dll");
            AppLog.Info($"GuardantService: Checking for grdlic.dll at: {grdlicPath}");
            AppLog.Info($"GuardantService: grdlic.dll exists: {File.Exists(grdlicPath)}");
            AppLog.Info($"GuardantService: Checking for grdlic.dotnet.dll at: {grdlicDotnetPath}");
            AppLog.Info($"GuardantService: grdlic.dotnet.dll exists: {File.Exists(grdlicDotnetPath)}");

            // Log API version early for diagnostics
            try {
                var apiVersion = GetApiVersion();
                AppLog.Info($"GuardantService: Guardant API version: {apiVersion?.ToString() ?? "null"}");
            } catch (Exception ex) {
                AppLog.Info($"GuardantService: Error getting API version: {ex.GetType().Name}: {ex.Message}");
            }

            // The native library path is set last, after the diagnostics above have run.
            GrdlicApi.SetPathToNativeLib(baseDir);
        }

        // Creates the license request files (C2V) and adds them to the zip file.
        // Returns false if the host fingerprint request cannot be created.
        // If machineName is not specified, the local machine name is used.
        public static bool SaveC2V(ZipFile zipFile, string machineName = null) {
            // A blank name is replaced here, so both the file names and the JSON always carry a
            // machine name.
            if(String.IsNullOrWhiteSpace(machineName)) machineName = Environment.MachineName;
            // A LicenseActivator is used here only to create requests. No server call is made with
            // this host and port in this method.
            var la = new LicenseActivator("localhost", 443);

            Status status;

            status = la.CreateActivationRequest(out var buff);
            // Without the host fingerprint there is no archive worth saving, so the method fails
            // here. Later failures on individual dongles are skipped instead.
            if(status != Status.GRD_STATUS_OK) { return false; }
            // The c2v files don't store created by id, so to provide extra info we will store it via json
            AddC2VJson(zipFile, $"host_fingerptint_{machineName}.c2v.json", "HostFingerprint", buff, 0, machineName);

            // Create update requests for the hardware keys currently attached to the machine.
            status = GrdlicApi.GrdGetLicenseInfo(_visibility, _vendorCodes, out var licenses);
            if(status == Status.GRD_STATUS_OK) {
                var report = JsonConvert.DeserializeObject<Root>(licenses);
                if(report != null && report.licenses != null) {
                    foreach(var lic in report.licenses) {
                        if(lic.dongleInfo == null) {
                            // Software licenses have no dongleInfo and get no update request. Only
                            // attached hardware keys are processed.
                            continue; // Software key
                        }
                        // The dongle id is signed in the JSON. Its bits are reused as the uint key
                        // id, in the same way as in GetKeys.
                        var id = ToUInt(lic.dongleInfo.dongleId);
                        status = la.CreateUpdateRequest(id, out buff);
                        if(status != Status.GRD_STATUS_OK) {
                            // If one dongle fails, it is skipped so the others are still added to
                            // the archive.
                            continue;
                        }
                        string type, ext;
                        // The Type written here, prefixed by Create or Update, is what
                        // C2VJson.DongleModel maps back to a model when the answer is read.
                        switch(lic.dongleInfo.dongleModel) {
                            case DongleModel.GRD_DONGLE_MODEL_SIGN:
                                type = ext = "GuardantSign";
                                break;
                            case DongleModel.GRD_DONGLE_MODEL_DL:
                                type = "GuardantDL";
                                // The file suffix for DL differs in case from the type name, so
                                // for example id 0x1A2B on PC01 gives
                                // "00001A2B_PC01_GuardantDl.c2v.json".
                                ext = "GuardantDl";
                                break;
                            default:
                                AppLog.Info($"Unexpected Guardant license dongle model {lic.dongleInfo.dongleModel}");
                                continue;
                        }
                        AddC2VJson(zipFile, $"{id:X8}_{machineName}_{ext}.c2v.json", type, buff, id);
                    }
                }
            }
            // The return value is true even when no dongle was found or the license query failed,
            // because the host fingerprint was already written.
            return true;
        }

        // Applies a V2C file to install a license (supporting both JSON and raw formats).
        // If the file is not JSON, it attempts to apply the raw bytes.
        public static Status ApplyV2C(string fileName) {
            var buff = File.ReadAllBytes(fileName);
            byte[] licenseData = buff;
            uint? licenseId = null;
            DongleModel? dongleModel = null;

            // Attempt to parse as JSON wrapped V2C
            try {
                string contents = System.Text.Encoding.UTF8.GetString(buff);
                var v2cJson = JsonConvert.DeserializeObject<C2VJson>(contents);
                // Valid JSON with no Data, or with no recognised Type, is rejected here instead of
                // being treated as a raw buffer. Only input that throws JsonException or
                // ArgumentException falls through as raw bytes.
                if(v2cJson == null || v2cJson.Data == null) {
                    return Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
                }
                // DongleModel is non-null only for the four Create/Update DL/Sign type names, so a
                // HostFingerprint wrapper is refused here.
                if (!v2cJson.DongleModel.HasValue) {
                    return Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
                }
                // This is only a capacity hint. Each line holds at most 72 characters, so 3 lines
                // need at most 216.
                var sb = new StringBuilder(v2cJson.Data.Count * 72);
                foreach(string s in v2cJson.Data) sb.Append(s);
                licenseData = Convert.FromBase64String(sb.ToString());
                // Id is a uint with a default of 0. Once the JSON path succeeds, licenseId is
                // never null, even when the file stored 0.
                licenseId = v2cJson.Id;
                dongleModel = v2cJson.DongleModel;
            } catch(ArgumentException) {
                // Assume raw V2C buffer if it fails to parse as expected wrapping
            } catch(JsonException) { // Not a JSON string
                // Assume raw V2C buffer
            }

            // Both forms of input end up here. licenseData holds either the decoded Data of the
            // wrapper or the raw file bytes.
            var status = GrdlicApi.InstallLicense(licenseData);
            if(status != Status.GRD_STATUS_OK) {
                return status;
            }

            // If we haven't found the license ID, there's no way to verify it from the info enumeration later
            if(licenseId == null) {
                return Status.GRD_STATUS_OK;
            }

            // This verification step runs only after a successful install, and only for
            // JSON-wrapped input that carried an Id. A failed lookup or an unparsable report still
            // returns OK.
            try {
                string remoteModeJson = "{" +
                    $"\"licenseId\": {licenseId.Value}, " +
                    $"\"dongleModel\": {(dongleModel.HasValue ? (int)dongleModel.Value : 0x480)}, " +
                    "\"remoteMode\": 1}";

                string licenses;
                status = GrdlicApi.GrdGetLicenseInfo(remoteModeJson, _vendorCodes, out licenses);
                if(status == Status.GRD_STATUS_OK) {
                    var report = JsonConvert.DeserializeObject<Root>(licenses);
                    if(report != null && report.licenses != null) {
                        foreach(var lic in report.licenses) {
                            // These InvalidOperationExceptions are not caught by the handlers
                            // below, so they reach the caller. The license was already installed
                            // successfully at this point.
                            if(lic.isBroken != 0) {
                                throw new InvalidOperationException($"isBroken = {lic.isBroken}");
                            }
                            var fields = lic.flagsAsFields;
                            if(fields != null && fields.timerError) {
                                throw new InvalidOperationException($"timerError = {lic.flagsAsFields.timerError}");
                            }
                            if(lic.dongleInfo == null) {
                                continue; // this is software key
                            }
                            // Only hardware entries get here, because software keys were skipped
                            // above. This cast keeps the raw bits so the flag masks below test
                            // them exactly as the native layer reported them.
                            var firmwareState = (GrdFirmwareState)lic.dongleInfo.firmwareState;
                            // Any bit of _firmwareStateBadFlags fails the check.
                            // REMOTE_UPDATE_MODE_ON and VTC_RUNNING are left out of the mask, so a
                            // key with only those bits set passes this test.
                            if((firmwareState & _firmwareStateBadFlags) != 0) {
                                throw new InvalidOperationException($"firmwareState = {lic.dongleInfo.firmwareState}");
                            }
                            // A key that supports the VTC must also have it enabled and running. A
                            // key that does not support it skips this test altogether.
                            if(fields != null && fields.isVtcSupported) {
                                if(!fields.isVtcEnabled || (firmwareState & GrdFirmwareState.GRD_FIRMWARE_STATE_VTC_RUNNING) == 0) {
                                    throw new InvalidOperationException(
                                        $"isVtcEnabled = {fields.isVtcEnabled}, " +
                                        $"firmwareState = {lic.dongleInfo.firmwareState}");
                                }
                            }
                        }
                    }
                }
            } catch(ArgumentException) {
            } catch(JsonSerializationException) {
            }
            return Status.GRD_STATUS_OK;
        }

        // Reads the key info from a V2C file without activation.
        // Returns the key info on success, or null on failure.
        public static KeyInfo GetKeyInfoFromV2C(string fileName) {
            // This method does not catch anything. I/O and JSON errors reach the caller, and
            // GetKeyInfoFromV2CSafe wraps it for that reason.
            byte[] buff = File.ReadAllBytes(fileName);
            string contents = System.Text.Encoding.UTF8.GetString(buff);
            var v2cJson = JsonConvert.DeserializeObject<C2VJson>(contents);
            if(v2cJson == null || v2cJson.Data == null) {
                return null;
            }
            // Only the Sign model counts as hardware. DL, and a missing or unknown Type, count as
            // software.
            var isHardware = v2cJson.DongleModel != null
                && v2cJson.DongleModel == DongleModel.GRD_DONGLE_MODEL_SIGN;
            return new KeyInfo {
                Id = v2cJson.Id,
                MachineName = v2cJson.MachineName,
                IsGuardant = true,
                IsHardware = isHardware
            };
        }

        // Safe variant that never throws: returns null when the file cannot be parsed.
        public static KeyInfo GetKeyInfoFromV2CSafe(string fileName) {
            // Every exception, including a missing file, becomes null here.
            try {
                return GetKeyInfoFromV2C(fileName);
            } catch(Exception) {
                return null;
            }
        }

        // Populates the list of keys from Guardant's own database.
        // swOnly == true returns only software keys.
        // includeAllVendors == true uses only the unrestricted enumeration
        // (no vendorCode filter) and keeps keys of any vendor.
        public static void GetKeys(List<KeyInfo> keys, bool swOnly = false, bool includeAllVendors = false) {
            AppLog.Info($"GetKeys: Starting key retrieval (swOnly={swOnly}, includeAllVendors={includeAllVendors})");
            AppLog.Info($"GetKeys: BaseDirectory: {AppDomain.CurrentDomain.BaseDirectory}");
            AppLog.Info($"GetKeys: Visibility filter: {_visibility}");
            AppLog.Info($"GetKeys: Is64BitProcess: {Environment.Is64BitProcess}");
            AppLog.Info($"GetKeys: Is64BitOperatingSystem: {Environment.Is64BitOperatingSystem}");
            
            // Check API version first
            try {
                var apiVersion = GetApiVersion();
                AppLog.Info($"GetKeys: Guardant API version: {apiVersion?.ToString() ?? "null"}");
            } catch (DllNotFoundException ex) {
                AppLog.Info($"GetKeys: ERROR - DLL not found: {ex.Message}");
                AppLog.Info($"GetKeys: This usually means grdlic.dll is missing or in wrong location");
                return;
            } catch (BadImageFormatException ex) {
                AppLog.Info($"GetKeys: ERROR - Bad image format: {ex.Message}");
                AppLog.Info($"GetKeys: This usually means architecture mismatch (x86 vs x64)");
                return;
            } catch (Exception ex) {
                AppLog.Info($"GetKeys: ERROR - Cannot access Guardant API: {ex.GetType().Name}: {ex.Message}");
                AppLog.Info($"GetKeys: Stack trace: {ex.StackTrace}");
                return;
            }
            
            // In this mode the current, legacy and fallback scans below are skipped, and the list
            // is not restricted to known vendors.
            if (includeAllVendors) {
                // Only the unrestricted enumeration is used. It returns every license
                // visible on the machine regardless of vendor code.
                GetKeysAllVendors(keys, swOnly, false);
                AppLog.Info($"GetKeys: Total keys added to list (all vendors): {keys.Count}");
                return;
            }

            Status status;
            string licenses;
            try {
                status = GrdlicApi.GrdGetLicenseInfo(_visibility, _vendorCodes, out licenses);
                AppLog.Info($"GetKeys: First attempt status: {status}");
            } catch (DllNotFoundException ex) {
                AppLog.Info($"GetKeys: ERROR - DLL not found during GrdGetLicenseInfo: {ex.Message}");
                return;
            } catch (BadImageFormatException ex) {
                AppLog.Info($"GetKeys: ERROR - Bad image format during GrdGetLicenseInfo: {ex.Message}");
                return;
            } catch (Exception ex) {
                AppLog.Info($"GetKeys: ERROR - Exception during GrdGetLicenseInfo: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            
            // The first query failing is not final. The same vendor code is tried again with an
            // empty visibility filter.
            if(status != Status.GRD_STATUS_OK) {
                AppLog.Info($"GetKeys: GrdGetLicenseInfo failed with status: {status}");
                AppLog.Info($"GetKeys: Trying with empty visibility filter as fallback...");
                // The first request sometimes fails, so try the empty visibility filter as fallback.
                status = GrdlicApi.GrdGetLicenseInfo("{}", _vendorCodes, out licenses);
                AppLog.Info($"GetKeys: Fallback attempt status: {status}");
                if(status != Status.GRD_STATUS_OK) {
                    AppLog.Info($"GetKeys: Empty visibility also failed with status: {status}");
                    AppLog.Info($"GetKeys: This might indicate Guardant DLL loading issue or no licenses installed");
                    // A failed fallback ends the scan, so the legacy and wildcard scans are not
                    // run either.
                    return; // These are not fatal, so swallow them.
                } else {
                    AppLog.Info($"GetKeys: Empty visibility succeeded!");
                }
            }
            
            if (String.IsNullOrEmpty(licenses)) {
                AppLog.Info($"GetKeys: WARNING - licenses string is null or empty");
                return;
            }
            
            AppLog.Info($"GetKeys: Raw license info JSON length: {licenses.Length}");
            // The log keeps at most 500 characters of the response so that log lines stay bounded.
            AppLog.Info($"GetKeys: Raw license info JSON (first 500 chars): {licenses.Substring(0, Math.Min(500, licenses.Length))}");
            
            var report = JsonConvert.DeserializeObject<Root>(licenses);
            if (report == null || report.licenses == null) {
                AppLog.Info($"GetKeys: Failed to deserialize or no licenses in JSON");
                return;
            }

            AppLog.Info($"GetKeys: Found {report.licenses.Count} license(s) in response");
            // The current-vendor keys are added first. Because duplicates are dropped on later
            // passes, a key that also shows up under legacy or wildcard keeps its current-vendor
            // entry.
            AddLicensesToKeys(keys, report, swOnly, false);

            // Also fetch any legacy keys left over from the tpsstmp plugin.
            try {
                status = GrdlicApi.GrdGetLicenseInfo(_visibility, _vendorCodesLegacy, out string legacyLicenses);
                if(status != Status.GRD_STATUS_OK) {
                    status = GrdlicApi.GrdGetLicenseInfo("{}", _vendorCodesLegacy, out legacyLicenses);
                }
                if(status == Status.GRD_STATUS_OK && !String.IsNullOrEmpty(legacyLicenses)) {
                    var legacyReport = JsonConvert.DeserializeObject<Root>(legacyLicenses);
                    if(legacyReport != null && legacyReport.licenses != null) {
                        AppLog.Info($"GetKeys: Found {legacyReport.licenses.Count} legacy license(s)");
                        AddLicensesToKeys(keys, legacyReport, swOnly, isLegacy: true);
                    }
                }
            } catch(Exception ex) {
                AppLog.Info($"GetKeys: Error fetching legacy keys: {ex.Message}");
            }

            // Extra scan without vendor-code filter, restricted to the known vendor codes.
            GetKeysAllVendors(keys, swOnly, true);

            AppLog.Info($"GetKeys: Total keys added to list: {keys.Count}");
        }

        // Creates a KeyInfo from a deserialized license entry. Handles both hardware
        // dongles (DongleInfo is set) and software licenses (DongleInfo is null).
        // Returns false for entries without enough info to identify the key, for
        // entries without dongleInfo that are not broken, and for hardware keys when swOnly is set.
        // fallbackVendorCode is used when the license reports no vendor code.
        private static bool TryCreateKeyInfoFromLicense(License l, bool swOnly, uint? fallbackVendorCode, out KeyInfo keyInfo) {
            keyInfo = null;
            // A key counts as broken if the native layer marks it broken or if the flags say it is
            // inaccessible.
            bool isMarkedBroken = l.isBroken != 0;
            bool isInaccessible = l.flagsAsFields != null && l.flagsAsFields.inaccessible;
            bool isBroken = isMarkedBroken || isInaccessible;

            bool hasDongleInfo = l.dongleInfo != null;
            // A bare top-level licenseId is enough to identify the key, even without a licenseInfo
            // block.
            bool hasLicenseInfo = l.licenseInfo != null || l.licenseId.HasValue;

            // Must have at least one way to identify the key
            if(!hasDongleInfo && !hasLicenseInfo) {
                AppLog.Info($"    SKIPPED: no key identifier (dongleInfo, licenseInfo, or licenseId)");
                return false;
            }

            // Keys without dongleInfo are only included when they are broken or inaccessible.
            if(l.dongleInfo == null && !isBroken) {
                AppLog.Info($"    SKIPPED: dongleInfo is null and license is not broken/inaccessible");
                return false;
            }

            // Determine hardware type. Prefer dongleInfo.dongleModel when available;
            // fall back to top-level dongleModel
            bool isHardware;
            // Only the Sign model counts as hardware. A DL dongle is listed as non-hardware.
            if (l.dongleInfo != null) {
                isHardware = l.dongleInfo.dongleModel == DongleModel.GRD_DONGLE_MODEL_SIGN;
            } else if (l.dongleModel != 0) {
                isHardware = (DongleModel)l.dongleModel == DongleModel.GRD_DONGLE_MODEL_SIGN;
            } else {
                // No model info at all - assume software
                isHardware = false;
            }
            if (swOnly && isHardware) {
                AppLog.Info($"    SKIPPED: Hardware key but swOnly=true");
                return false;
            }

            // Determine key ID
            uint keyId;
            // The id source order is dongleId, then licenseInfo.licenseId, then top-level
            // licenseId. A dongle key always uses its dongle id.
            if (l.dongleInfo != null) {
                keyId = ToUInt(l.dongleInfo.dongleId);
            } else if (l.licenseInfo != null) {
                // licenseId is a long. The cast keeps only the low 32 bits in an unchecked
                // context.
                keyId = (uint)l.licenseInfo.licenseId;
            } else if (l.licenseId.HasValue) {
                keyId = (uint)l.licenseId.Value;
            } else {
                return false; // unreachable due to guard above
            }

            bool isTrial = l.flagsAsFields != null && l.flagsAsFields.isTrial;

            // vendor code resolution order:
            //   1. top-level l.publicCode
            //   2. l.licenseInfo.vendorPublicCode
            //   3. fallbackVendorCode
            uint vendorPublicCode = unchecked((uint)l.publicCode);
            if (vendorPublicCode == 0 && l.licenseInfo != null) {
                vendorPublicCode = unchecked((uint)l.licenseInfo.vendorPublicCode);
            }
            // The wildcard scan passes no fallback, so there a key without any reported code keeps
            // vendor code 0.
            if (vendorPublicCode == 0 && fallbackVendorCode.HasValue) {
                vendorPublicCode = fallbackVendorCode.Value;
            }

            keyInfo = new KeyInfo {
                Id = keyId,
                IsGuardant = true,
                IsHardware = isHardware,
                IsTrial = isTrial,
                IsBroken = isBroken,
                IsLegacyKey = vendorPublicCode != _currentVendorCode,
                VendorPublicCode = vendorPublicCode
            };
            return true;
        }

        private static void AddLicensesToKeys(List<KeyInfo> keys, Root root, bool swOnly, bool isLegacy) {
            foreach(var l in root.licenses) {
                AppLog.Info($"  Processing license...");
                // The vendor code used to fetch the license serves as fallback when the license reports none.
                uint vendorCode = isLegacy ? _legacyVendorCodeTpsstmp : _currentVendorCode;
                if (!TryCreateKeyInfoFromLicense(l, swOnly, vendorCode, out KeyInfo keyInfo)) {
                    continue;
                }
                // Avoid duplicates: a key may appear in both the current and legacy filter scans.
                // Identity is the key id combined with hardware type.
                if (keys.Any(k => k.Id == keyInfo.Id && k.IsHardware == keyInfo.IsHardware)) {
                    AppLog.Info($"    SKIPPED: duplicate of already-added key (Id={keyInfo.StringId}, IsHardware={keyInfo.IsHardware}, thisCallIsLegacy={isLegacy})");
                    continue;
                }
                AppLog.Info($"    ADDED: Key ID={keyInfo.StringId}, IsHardware={keyInfo.IsHardware}, IsTrial={keyInfo.IsTrial}, " +
                    $"publicCode=0x{keyInfo.VendorPublicCode:X8}, isBroken={keyInfo.IsBroken}, IsLegacy={keyInfo.IsLegacyKey}");
                keys.Add(keyInfo);
            }
        }

        // Scan with no vendor-code filter at all (vendorCode 0 = wildcard).
        // When restrictToKnownVendors is true, keys stay in the list only when they
        // belong to the current or legacy vendor code, or are broken without vendor code.
        private static void GetKeysAllVendors(List<KeyInfo> keys, bool swOnly, bool restrictToKnownVendors) {
            Status status;
            string licenses;
            try {
                // The wildcard filter is tried first with the normal visibility and then with
                // "{}", mirroring the vendor-specific scans.
                status = GrdlicApi.GrdGetLicenseInfo(_visibility, _vendorCodesAny, out licenses);
                AppLog.Info($"GetKeysAllVendors: wildcard attempt status: {status}");
                if(status != Status.GRD_STATUS_OK) {
                    status = GrdlicApi.GrdGetLicenseInfo("{}", _vendorCodesAny, out licenses);
                    AppLog.Info($"GetKeysAllVendors: wildcard fallback (empty visibility) status: {status}");
                }
            } catch(Exception ex) {
                AppLog.Info($"GetKeysAllVendors: ERROR during GrdGetLicenseInfo: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            if(status != Status.GRD_STATUS_OK || String.IsNullOrEmpty(licenses)) {
                AppLog.Info($"GetKeysAllVendors: no licenses returned (status={status})");
                return;
            }

            Root report;
            try {
                report = JsonConvert.DeserializeObject<Root>(licenses);
            } catch(Exception ex) {
                AppLog.Info($"GetKeysAllVendors: failed to deserialize response: {ex.Message}");
                return;
            }
            if(report?.licenses == null) {
                AppLog.Info($"GetKeysAllVendors: null licenses in response");
                return;
            }

            AppLog.Info($"GetKeysAllVendors: Found {report.licenses.Count} license(s)");
            foreach(var l in report.licenses) {
                if(!TryCreateKeyInfoFromLicense(l, swOnly, null, out KeyInfo keyInfo)) continue;
                // With the restriction on, a key stays only if it has the current or tpsstmp code,
                // or if it has code 0 and is broken. A healthy key with code 0 is dropped.
                if(restrictToKnownVendors
                    && keyInfo.VendorPublicCode != _currentVendorCode
                    && keyInfo.VendorPublicCode != _legacyVendorCodeTpsstmp
                    && !(keyInfo.VendorPublicCode == 0 && keyInfo.IsBroken)) {
                    AppLog.Info($"    SKIPPED: vendor code 0x{keyInfo.VendorPublicCode:X8} does not belong to this application");
                    continue;
                }
                // Keys added by earlier scans take precedence, so an entry from this pass never
                // replaces one that is already in the list.
                if(keys.Any(k => k.Id == keyInfo.Id && k.IsHardware == keyInfo.IsHardware)) {
                    AppLog.Info($"    SKIPPED: duplicate (Id={keyInfo.StringId}, IsHardware={keyInfo.IsHardware})");
                    continue;
                }
                AppLog.Info($"    ADDED: Id={keyInfo.StringId}, IsHardware={keyInfo.IsHardware}, IsTrial={keyInfo.IsTrial}, " +
                    $"publicCode=0x{keyInfo.VendorPublicCode:X8}, isBroken={keyInfo.IsBroken}, IsLegacy={keyInfo.IsLegacyKey}");
                keys.Add(keyInfo);
            }
        }

        // Gets detailed product info for a key. Pass isLegacy=true for keys whose vendor code
        // is the tpsstmp plugin code, so the filter uses that vendor code.
        // Returns null on failure; rawJson contains the JSON response once it was received,
        // also when JSON parsing fails or the key is not found.
        public static List<ProductInfo> GetKeyInfo(uint keyId, bool isHardware, out string rawJson, bool isLegacy = false) {
            rawJson = null;
            try {
                AppLog.Info($"GetKeyInfo: Fetching info for keyId={keyId} (0x{keyId:X8}), isHardware={isHardware}, isLegacy={isLegacy}");

                // The model in the filter follows the caller's hardware flag. A Sign dongle is
                // looked up as Sign, and everything else as DL.
                int dongleModel = isHardware
                    ? (int)DongleModel.GRD_DONGLE_MODEL_SIGN
                    : (int)DongleModel.GRD_DONGLE_MODEL_DL;

                // Try dongleId first (for hardware keys)
                string filterByDongle = "{" + $"\"dongleId\": {keyId}, " + $"\"dongleModel\": {dongleModel}, " + "\"remoteMode\": 1}";
                
                // Try licenseId (for software licenses)
                string filterByLicense = "{" + $"\"licenseId\": {keyId}, " + $"\"dongleModel\": {dongleModel}, " + "\"remoteMode\": 1}";

                // Legacy keys need the legacy filter. For current keys we try the current
                // filter first and fall back to legacy.
                VendorCodes[] vendorCodesToTry = isLegacy
                    ? new[] { _vendorCodesLegacy }
                    : new[] { _vendorCodes, _vendorCodesLegacy };

                string licenses = null;
                Status status = Status.GRD_STATUS_INTERNAL_ERROR;
                // Each vendor code is tried first by dongleId and then by licenseId. The loop
                // stops at the first OK response that is not empty.
                foreach (var vendorCodes in vendorCodesToTry) {
                    // This is a reference comparison, which works because the arrays hold the
                    // static instances themselves.
                    string vendorCodeName = ReferenceEquals(vendorCodes, _vendorCodesLegacy) ? "LEGACY" : "current";
                    AppLog.Info($"GetKeyInfo: Trying with visibility (dongleId) under vendor code {vendorCodeName}: {filterByDongle}");
                    status = GrdlicApi.GrdGetLicenseInfo(filterByDongle, vendorCodes, out licenses);
                    if (status == Status.GRD_STATUS_OK && !String.IsNullOrEmpty(licenses)) {
                        break; // found it
                    }
                    AppLog.Info($"GetKeyInfo: Trying with visibility (licenseId) under vendor code {vendorCodeName}: {filterByLicense}");
                    status = GrdlicApi.GrdGetLicenseInfo(filterByLicense, vendorCodes, out licenses);
                    if (status == Status.GRD_STATUS_OK && !String.IsNullOrEmpty(licenses)) {
                        break; // found it
                    }
                }

                // After the loop, status and licenses come from the last attempt made, so a
                // failure reported here is the failure of the final try.
                if(status != Status.GRD_STATUS_OK) {
                    AppLog.Info($"GetKeyInfo: GrdGetLicenseInfo failed with status: {status}");
                    return null;
                }

                if (String.IsNullOrEmpty(licenses)) {
                    AppLog.Info($"GetKeyInfo: licenses string is null or empty");
                    rawJson = null; // Nothing to log
                    return null;
                }

                // From this point on, rawJson keeps the response for the caller even when null is
                // returned later for "not found" or "unparsable".
                rawJson = licenses; // Set raw license info JSON, even if parsing fails
                AppLog.Info($"GetKeyInfo: Got response, length={licenses.Length}");
                AppLog.Info($"GetKeyInfo: Response preview: {licenses.Substring(0, Math.Min(500, licenses.Length))}");

                var report = JsonConvert.DeserializeObject<Root>(licenses);
                if(report == null || report.licenses == null || report.licenses.Count == 0) {
                    AppLog.Info($"GetKeyInfo: Failed to deserialize or no licenses in JSON");
                    return null; // rawJson remains set to show the response
                }

                AppLog.Info($"GetKeyInfo: Found {report.licenses.Count} license(s) in response, searching for keyId={keyId}");

                // Find the license matching our keyId
                foreach(var l in report.licenses) {
                    uint? dongleId = null;
                    uint? licenseId = null;
                    
                    // Check dongleId (for hardware keys)
                    if(l.dongleInfo != null) {
                        dongleId = ToUInt(l.dongleInfo.dongleId);
                        AppLog.Info($"GetKeyInfo: Checking license - dongleId={dongleId} (0x{dongleId:X8})");
                    }
                    
                    // Check licenseId (for software licenses)
                    if(l.licenseInfo != null) {
                        // The long licenseId is narrowed to int and then reinterpreted as uint, so
                        // only its low 32 bits take part in the comparison.
                        licenseId = ToUInt((int)l.licenseInfo.licenseId);
                        AppLog.Info($"GetKeyInfo: Checking license - licenseId={licenseId} (0x{licenseId:X8})");
                    }
                    
                    // Match if either dongleId or licenseId matches our keyId
                    bool matches = (dongleId.HasValue && dongleId.Value == keyId) ||
                                   (licenseId.HasValue && licenseId.Value == keyId);
                    
                    if(matches) {
                        AppLog.Info($"GetKeyInfo: Found matching license! Products count: {l.licenseInfo?.productsCount ?? 0}");
                        // Return products if available, even if products list is empty
                        if(l.licenseInfo != null && l.licenseInfo.products != null && l.licenseInfo.products.Count > 0) {
                            var productList = new List<ProductInfo>();
                            foreach(var p in l.licenseInfo.products) {
                                AppLog.Info($"GetKeyInfo: Processing product: {p.name} (number={p.number}, featuresCount={p.featuresCount})");
                                var productInfo = new ProductInfo {
                                    Number = p.number,
                                    Name = p.name ?? "Unknown Product",
                                    FeaturesCount = p.featuresCount
                                };
                                
                                if(p.features != null && p.features.Count > 0) {
                                    AppLog.Info($"GetKeyInfo: Product has {p.features.Count} feature(s)");
                                    foreach(var f in p.features) {
                                        productInfo.Features.Add(new FeatureInfo {
                                            Number = f.number,
                                            Name = f.name ?? "Unknown Feature",
                                            MaxRunCounter = f.maxRunCounter,
                                            CurrentRunCounterValue = f.currentRunCounterValue,
                                            ValidFromDate = f.validFromDate,
                                            ValidUpToDate = f.validUpToDate,
                                            RestOfLifeTime = f.restOfLifeTime
                                        });
                                    }
                                } else {
                                    AppLog.Info($"GetKeyInfo: Product has no features (features is null or empty)");
                                }
                                productList.Add(productInfo);
                            }
                            AppLog.Info($"GetKeyInfo: Returning {productList.Count} product(s)");
                            return productList;
                        } else {
                            AppLog.Info($"GetKeyInfo: License found but no products (products is null or empty)");
                            // Return empty list instead of null to indicate license found but no products
                            return new List<ProductInfo>();
                        }
                    }
                }

                AppLog.Info($"GetKeyInfo: License with keyId={keyId} (0x{keyId:X8}) not found in {report.licenses.Count} license(s)");
                return null;
            } catch(Exception ex) {
                AppLog.Info($"GetKeyInfo: Exception: {ex.GetType().Name}: {ex.Message}");
                AppLog.Info($"GetKeyInfo: Stack trace: {ex.StackTrace}");
                // On an exception, rawJson is cleared even if a response had already been
                // received.
                rawJson = null; // Don't set on exception - let caller handle it
                return null;
            }
        }
        
        // Overloaded method without rawJson parameter for backward compatibility
        public static List<ProductInfo> GetKeyInfo(uint keyId, bool isHardware) {
            // This overload always uses the current vendor code first and drops the raw response.
            return GetKeyInfo(keyId, isHardware, out _, isLegacy: false);
        }

        public static List<ProductInfo> GetKeyInfo(uint keyId, bool isHardware, bool isLegacy) {
            return GetKeyInfo(keyId, isHardware, out _, isLegacy);
        }

        // int to uint conversion that doesn't overflow or throw exceptions
        private static uint ToUInt(int intValue) {
            // The bits are reinterpreted, not the value converted. For example, -1 becomes
            // 4294967295 and int.MinValue becomes 2147483648, and nothing is thrown in a checked
            // context.
            byte[] bytes = BitConverter.GetBytes(intValue);
            return BitConverter.ToUInt32(bytes, 0);
        }

        private static bool IsValidBase64(string s)
        {
            // Null and empty strings count as invalid even though "" decodes to an empty array.
            if (string.IsNullOrEmpty(s)) return false;
            try
            {
                Convert.FromBase64String(s);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each call adds one entry to the archive, and an entry with the same name is handled by
        /// ZipFile's own update rules.
        /// </summary>
        private static void AddC2VJson(ZipFile zipFile, string fileName, string type, byte[] data, uint id = 0, string machineName = null) {
            var c2v = new C2VJson();
            c2v.Type = type;
            c2v.Id = id;
            // HexId always has 8 upper-case digits. For example, id 0x1A2B gives "00001A2B".
            c2v.HexId = id.ToString("X8");
            // A blank machineName falls back to the local machine name, so MachineName is never
            // empty in the written JSON.
            c2v.MachineName = !string.IsNullOrWhiteSpace(machineName) ? machineName : Environment.MachineName;

            string base64 = Convert.ToBase64String(data);
            // The Base64 text is split into 72-character lines. For example, 150 characters give
            // two full lines of 72 and one remainder line of 6. An exact multiple of 72 adds no
            // empty line.
            int groups = base64.Length / 72;
            int remainder = base64.Length % 72;
            for (int i = 0; i < groups; i++) c2v.Data.Add(base64.Substring(i * 72, 72));
            if (remainder > 0) c2v.Data.Add(base64.Substring(groups * 72, remainder));

            var json = JsonConvert.SerializeObject(c2v, Formatting.Indented);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            var ms = new MemoryStream(jsonBytes, false);

            // Each call opens and commits its own update on the archive, so every entry is written
            // before the next one is added.
            zipFile.BeginUpdate();
            zipFile.Add(new MemoryStreamData(ms), fileName);
            zipFile.CommitUpdate();
        }

        /// <summary>
        /// Saves the recipient machine's host fingerprint into a zip file (entry fingerprint.json).
        /// This file is used by the donor machine to send a rehost request for this machine.
        /// </summary>
        /// <param name="fileName">Path where the fingerprint file should be saved</param>
        /// <param name="machineName">Machine name (defaults to Environment.MachineName)</param>
        /// <returns>Status of the operation</returns>
        public static Status SaveRehostRecipientFile(string fileName, string machineName = null) {
            if(String.IsNullOrWhiteSpace(machineName)) machineName = Environment.MachineName;

            try {
                // Make sure the file doesn't exist
                if(File.Exists(fileName)) File.Delete(fileName);

                using (var zipFile = ZipFile.Create(fileName)) {
                    // Get our own host fingerprint (recipient machine).
                    string fingerprintJson;
                    var status = GrdlicApi.GrdGetHostFingerprint(out fingerprintJson, "{}");
                    
                    // A failed fingerprint query returns before anything is written, but the newly
                    // created empty archive remains on disk.
                    if(status != Status.GRD_STATUS_OK) {
                        AppLog.Info($"GrdGetHostFingerprint failed with status: {status}");
                        return status;
                    }
                    
                    if(string.IsNullOrEmpty(fingerprintJson)) {
                        AppLog.Info($"ERROR: GrdGetHostFingerprint returned OK but JSON is null or empty");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }

                    AppLog.Info($"GrdGetHostFingerprint returned JSON length: {fingerprintJson.Length}");
                    AppLog.Info($"JSON preview (first 500 chars): {fingerprintJson.Substring(0, Math.Min(500, fingerprintJson.Length))}...");

                    // Extract the fingerprint field from the JSON using Newtonsoft.Json
                    string fingerprintBase64 = null;
                    try {
                        var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(fingerprintJson);
                        if(jsonObject != null && jsonObject.ContainsKey("fingerprints")) {
                            var fingerprintsObj = jsonObject["fingerprints"];
                            if(fingerprintsObj != null) {
                                // "fingerprints" comes back as a JSON token. Its text is parsed a
                                // second time to get a list of dictionaries.
                                var fingerprintsArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(fingerprintsObj.ToString());
                                if (fingerprintsArray != null && fingerprintsArray.Count > 0) {
                                    // Only the first fingerprint is checked.
                                    var firstFingerprint = fingerprintsArray[0];
                                    if (firstFingerprint != null && firstFingerprint.ContainsKey("fingerprint")) {
                                        fingerprintBase64 = firstFingerprint["fingerprint"]?.ToString();
                                        AppLog.Info($"Found fingerprint in fingerprints[0], length: {fingerprintBase64?.Length ?? 0} chars");
                                        
                                        AppLog.Info($"Total fingerprints in array: {fingerprintsArray.Count}");
                                    }
                                }
                            }
                        }
                    } catch(JsonException jsonEx) {
                        AppLog.Info($"ERROR: Failed to parse JSON: {jsonEx.Message}");
                        AppLog.Info($"Stack trace: {jsonEx.StackTrace}");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }
                    
                    // This only checks that the first fingerprint exists. The whole JSON, not just
                    // that fingerprint, is what gets stored.
                    if(string.IsNullOrEmpty(fingerprintBase64)) {
                        AppLog.Info($"ERROR: Could not find 'fingerprint' field in JSON");
                        AppLog.Info($"JSON structure: {fingerprintJson.Substring(0, Math.Min(1000, fingerprintJson.Length))}...");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }

                    AppLog.Info($"Extracted fingerprint length: {fingerprintBase64.Length} chars (Base64)");

                    // Add the entire fingerprint JSON to the ZIP
                    byte[] jsonBytes = Encoding.UTF8.GetBytes(fingerprintJson);
                    var ms = new MemoryStream(jsonBytes, false);

                    zipFile.BeginUpdate();
                    // The entry name must be exactly "fingerprint.json" because
                    // ExtractRecipientFingerprint looks for that name with a case-sensitive match.
                    zipFile.Add(new MemoryStreamData(ms), "fingerprint.json");
                    zipFile.CommitUpdate();
                    zipFile.Close();
                }

                return Status.GRD_STATUS_OK;
            } catch(Exception ex) {
                AppLog.Info($"SaveRehostRecipientFile exception: {ex.GetType().Name}: {ex.Message}");
                // A partly written archive is removed, so a failure leaves no file that could be
                // taken for a valid recipient file.
                if(File.Exists(fileName)) File.Delete(fileName);
                // Every exception is reported as INVALID_PARAMETER_VALUE, whatever its cause.
                return Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
            }
        }

        /// <summary>
        /// Donor machine: extracts the license for rehosting.
        /// </summary>
        /// <param name="licenseId">The license ID to extract</param>
        /// <param name="donorLicense">Output: the extracted donor license</param>
        /// <param name="serverUrl">Server URL (defaults to localhost:443)</param>
        /// <returns>Status of the operation</returns>
        public static Status ExtractForRehost(uint licenseId, out byte[] donorLicense, string serverUrl = null) {
            donorLicense = null;

            // An unparsable URL does not fail here. It silently becomes localhost:443.
            ParseServerUrl(serverUrl, out string host, out int port);
            // The port is always 80 or 443 after parsing, so the UInt16 cast cannot truncate.
            var la = new LicenseActivator(host, (UInt16)port);

            return la.LicenseExtractForRehost(licenseId, out donorLicense);
        }

        /// <summary>
        /// Extracts the license for rehosting and saves it to a file.
        /// </summary>
        /// <param name="licenseId">The license ID to extract</param>
        /// <param name="fileName">Path where the donor license should be saved</param>
        /// <param name="serverUrl">Server URL (defaults to localhost:443)</param>
        /// <returns>Status of the operation</returns>
        public static Status ExtractForRehostToFile(uint licenseId, string fileName, string serverUrl = null) {
            var status = ExtractForRehost(licenseId, out byte[] donorLicense, serverUrl);
            if(status != Status.GRD_STATUS_OK) {
                return status;
            }

            try {
                // The file is replaced, and it is written only after a successful extraction.
                if(File.Exists(fileName)) File.Delete(fileName);
                File.WriteAllBytes(fileName, donorLicense);
                return Status.GRD_STATUS_OK;
            } catch {
                // If writing fails, the partial file is deleted and the exception is rethrown to
                // the caller.
                if(File.Exists(fileName)) File.Delete(fileName);
                throw;
            }
        }

        /// <summary>
        /// Applies a rehost license file to this machine.
        /// </summary>
        public static Status ApplyRehost(string fileName, string serverUrl = null) {
            // The file bytes are passed on unchanged, with no decoding and no unwrapping.
            var donorLicense = File.ReadAllBytes(fileName);
            return ApplyRehostFromBytes(donorLicense, serverUrl);
        }

        // Installs a license buffer through a direct call of GrdLicenseInstall.
        public static Status ForceInstallLicenseNative(byte[] licenseData) {
            // Empty input is rejected before the native call.
            if (licenseData == null || licenseData.Length == 0)
                return Status.GRD_STATUS_INVALID_OPERATION;
                
            try {
                AppLog.Info($"ForceInstallLicenseNative: Attempting direct native installation...");
                AppLog.Info($"  License size: {licenseData.Length} bytes");
                // Only the first 32 bytes are logged, at most, so large buffers do not flood the
                // log.
                AppLog.Info($"  First 32 bytes: {BitConverter.ToString(licenseData, 0, Math.Min(32, licenseData.Length))}");
                
                Status status = (Status)GrdLicenseInstall(licenseData, (uint)licenseData.Length);
                
                AppLog.Info($"GrdLicenseInstall native call result: {status}");
                return status;
            } catch (Exception ex) {
                AppLog.Info($"ForceInstallLicenseNative exception: {ex.GetType().Name}: {ex.Message}");
                AppLog.Info($"Stack trace: {ex.StackTrace}");
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Installs a rehost license (byte array format) to this machine.
        /// </summary>
        /// <param name="donorLicense">The license data</param>
        /// <param name="serverUrl">Server URL (defaults to localhost:443)</param>
        /// <returns>Status of the operation</returns>
        public static Status ApplyRehostFromBytes(byte[] donorLicense, string serverUrl = null) {
            // Empty input is rejected before any connection is attempted.
            if (donorLicense == null || donorLicense.Length == 0)
                return Status.GRD_STATUS_INVALID_OPERATION;

            ParseServerUrl(serverUrl, out string host, out int port);
            AppLog.Info($"ApplyRehostFromBytes: Connecting to {host}:{port} (from URL: {serverUrl})");
            AppLog.Info($"ApplyRehostFromBytes: Donor license size: {donorLicense.Length} bytes");
            AppLog.Info($"ApplyRehostFromBytes: Donor license first 32 bytes (hex): {BitConverter.ToString(donorLicense, 0, Math.Min(32, donorLicense.Length))}");
            
            try {
                var la = new LicenseActivator(host, (UInt16)port);
                AppLog.Info($"ApplyRehostFromBytes: LicenseActivator created for {host}:{port}");
                
                var status = la.LicenseRehost(donorLicense);
                if(status != Status.GRD_STATUS_OK) {
                    AppLog.Info($"LicenseRehost failed with status: {status} (host: {host}, port: {port})");
                    AppLog.Info($"LicenseRehost error details: Status code = {status}");
                } else {
                    AppLog.Info($"LicenseRehost succeeded");
                }
                return status;
            } catch (Exception ex) {
                AppLog.Info($"LicenseRehost exception: {ex.GetType().Name}: {ex.Message}");
                AppLog.Info($"LicenseRehost stack trace: {ex.StackTrace}");
                if (ex.InnerException != null) {
                    AppLog.Info($"LicenseRehost inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Checks whether a license with the given ID is currently installed on this machine.
        /// </summary>
        /// <param name="licenseId">The license ID to check for</param>
        /// <returns>True if the license is found, False otherwise</returns>
        public static bool IsLicensePresent(uint licenseId) {
            try {
                // Only the current vendor code with the normal visibility is queried, with no "{}"
                // fallback, so legacy licenses are never reported as present.
                var status = GrdlicApi.GrdGetLicenseInfo(_visibility, _vendorCodes, out string licenses);
                if (status != Status.GRD_STATUS_OK) {
                    AppLog.Info($"IsLicensePresent: GrdGetLicenseInfo failed with status: {status}");
                    return false;
                }

                var report = JsonConvert.DeserializeObject<Root>(licenses);
                if (report == null || report.licenses == null) {
                    AppLog.Info($"IsLicensePresent: Failed to deserialize license info");
                    return false;
                }

                // Search for a license with matching ID
                foreach(var l in report.licenses) {
                    // A missing top-level licenseId counts as 0. Only that field is compared, not
                    // dongleId or licenseInfo.licenseId.
                    uint id = ToUInt(l.licenseId ?? 0);
                    if (id == licenseId) {
                        AppLog.Info($"IsLicensePresent: Found license {licenseId}, isBroken={l.isBroken}");
                        return true;
                    }
                }

                AppLog.Info($"IsLicensePresent: License {licenseId} not found");
                return false;
            } catch(Exception ex) {
                AppLog.Info($"IsLicensePresent: Exception checking license presence: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Restores a license from a saved backup file (previously created with ExtractForRehostToFile).
        /// The file bytes are passed to RestoreExtractedLicense as they are.
        /// </summary>
        /// <param name="backupFilePath">Path to the file created by ExtractForRehostToFile()</param>
        /// <param name="serverUrl">Server URL (required)</param>
        /// <returns>Status of the operation</returns>
        public static Status RestoreLicenseFromBackupFile(string backupFilePath, string serverUrl) {
            // The file must exist, and a server is required, before anything is read.
            if (string.IsNullOrWhiteSpace(backupFilePath) || !File.Exists(backupFilePath)) {
                AppLog.Info($"RestoreLicenseFromBackupFile: ERROR - backup file not found: {backupFilePath}");
                return Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
            }
            if (string.IsNullOrWhiteSpace(serverUrl)) {
                AppLog.Info($"RestoreLicenseFromBackupFile: ERROR - serverUrl is required to restore extracted licenses");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }

            try {
                AppLog.Info($"RestoreLicenseFromBackupFile: Loading license from backup file: {backupFilePath}");
                byte[] backupData = File.ReadAllBytes(backupFilePath);
                AppLog.Info($"RestoreLicenseFromBackupFile: Loaded {backupData.Length} bytes from backup file");
                
                // The backup bytes go through the same rehost path as a donor license.
                var status = RestoreExtractedLicense(backupData, serverUrl);
                
                if (status == Status.GRD_STATUS_OK) {
                    AppLog.Info($"RestoreLicenseFromBackupFile: Successfully restored license from backup file");
                    AppLog.Info($"RestoreLicenseFromBackupFile: You can now safely delete the backup file: {backupFilePath}");
                } else {
                    AppLog.Info($"RestoreLicenseFromBackupFile: Failed to restore license from backup file. Status: {status}");
                }
                
                return status;
            } catch (Exception ex) {
                AppLog.Info($"RestoreLicenseFromBackupFile: Exception: {ex.GetType().Name}: {ex.Message}");
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Restores an extracted license back to the current machine by applying it
        /// through ApplyRehostFromBytes.
        /// </summary>
        /// <param name="extractedLicense">The extracted license data (from ExtractForRehost or ExtractForRehostToFile)</param>
        /// <param name="serverUrl">Server URL (required)</param>
        /// <returns>Status of the restoration attempt</returns>
        public static Status RestoreExtractedLicense(byte[] extractedLicense, string serverUrl) {
            if (extractedLicense == null || extractedLicense.Length == 0) {
                AppLog.Info($"RestoreExtractedLicense: ERROR - extracted license is null or empty");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }
            if (string.IsNullOrWhiteSpace(serverUrl)) {
                AppLog.Info($"RestoreExtractedLicense: ERROR - serverUrl is required to restore extracted licenses");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }

            AppLog.Info($"RestoreExtractedLicense: Attempting to restore extracted license back to current machine");
            AppLog.Info($"RestoreExtractedLicense: License size: {extractedLicense.Length} bytes");
            AppLog.Info($"RestoreExtractedLicense: First 32 bytes (hex): {BitConverter.ToString(extractedLicense, 0, Math.Min(32, extractedLicense.Length))}");

            return ApplyRehostFromBytes(extractedLicense, serverUrl);
        }

        /// <summary>
        /// Extracts the recipient fingerprint JSON from the recipient ZIP file.
        /// </summary>
        /// <param name="recipientFileName">Path to the recipient ZIP file</param>
        /// <param name="fingerprintString">Output string for the raw fingerprint JSON</param>
        /// <returns>Status of the operation</returns>
        public static Status ExtractRecipientFingerprint(string recipientFileName, out string fingerprintString) {
            fingerprintString = null;

            try {
                AppLog.Info($"ExtractRecipientFingerprint: Opening ZIP file: {recipientFileName}");
                if (!File.Exists(recipientFileName)) {
                    AppLog.Info($"ERROR: File does not exist: {recipientFileName}");
                    return Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
                }

                using (var zipFile = new ZipFile(recipientFileName, null)) {
                    AppLog.Info($"ExtractRecipientFingerprint: ZIP opened successfully, entries: {zipFile.Count}");

                    foreach (ZipEntry entry in zipFile) {
                        AppLog.Info($"  ZIP entry: {entry.Name} (size: {entry.Size} bytes)");
                        
                        // The match is exact and case-sensitive, and the first matching entry
                        // wins. Its contents are returned as raw JSON text.
                        if (entry.Name == "fingerprint.json") {
                            AppLog.Info($"  Found fingerprint file: {entry.Name}");
                            using (var stream = zipFile.GetInputStream(entry))
                            using (var reader = new StreamReader(stream)) {
                                fingerprintString = reader.ReadToEnd();
                                AppLog.Info($"  Read fingerprint JSON: {fingerprintString.Length} chars");
                                return Status.GRD_STATUS_OK;
                            }
                        }
                    }

                    AppLog.Info($"ERROR: No fingerprint file found in ZIP");
                }

                // Reaching this line means no entry was named "fingerprint.json".
                return Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
            } catch(Exception ex) {
                AppLog.Info($"ExtractRecipientFingerprint exception: {ex.GetType().Name}: {ex.Message}");
                AppLog.Info($"Stack trace: {ex.StackTrace}");
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Creates the recipient license by a direct HTTP POST to {host}:{port}/rehost (https on port 443)
        /// instead of going through the Guardant DLL. Experimental.
        /// </summary>
        /// <param name="donorLicense">The donor license (output from ExtractForRehost)</param>
        /// <param name="recipientFingerprintFileName">Path to recipient ZIP file containing fingerprint.json</param>
        /// <param name="outputFileName">Where to save the recipient license</param>
        /// <param name="serverUrl">Server URL (defaults to localhost:443)</param>
        /// <returns>Status of the operation</returns>
        public static async Task<Status> ExtractForRehostViaDirectHttp(byte[] donorLicense, string recipientFingerprintFileName, string outputFileName, string serverUrl = null) {
            try {
                // Step 1: Extract recipient fingerprint JSON from ZIP
                var fingerprintStatus = ExtractRecipientFingerprint(recipientFingerprintFileName, out string fingerprintJsonString);
                // A file that is found but empty returns the status OK with no fingerprint, so
                // callers must also check the string.
                if (fingerprintStatus != Status.GRD_STATUS_OK || string.IsNullOrEmpty(fingerprintJsonString)) {
                    return fingerprintStatus != Status.GRD_STATUS_OK ? fingerprintStatus : Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
                }

                // Step 2: Extract the actual fingerprint Base64 from the JSON
                string fingerprintBase64 = null;
                try {
                    var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(fingerprintJsonString);
                    if (jsonObject != null && jsonObject.ContainsKey("fingerprints")) {
                        // This reads only the first fingerprint in the array, using the same
                        // layout that SaveRehostRecipientFile checks.
                        var fingerprintsArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonObject["fingerprints"].ToString());
                        if (fingerprintsArray != null && fingerprintsArray.Count > 0) {
                            fingerprintBase64 = fingerprintsArray[0]["fingerprint"]?.ToString();
                        }
                    }
                    
                    if (string.IsNullOrEmpty(fingerprintBase64)) {
                        AppLog.Info($"ERROR: Could not extract 'fingerprint' field from JSON");
                        return Status.GRD_STATUS_INVALID_OPERATION;
                    }
                } catch(Exception ex) {
                    AppLog.Info($"ERROR: Failed to parse fingerprint JSON: {ex.Message}");
                    return Status.GRD_STATUS_INVALID_OPERATION;
                }

                // Step 3: Prepare the request data
                string donorLicenseBase64 = Encoding.ASCII.GetString(donorLicense);
                
                // Parse server URL to determine host and port
                ParseServerUrl(serverUrl, out string host, out int port);
                
                // Construct the /rehost endpoint URL; port 443 is the TLS port, so it takes https
                string url = $"{(port == 443 ? "https" : "http")}://{host}:{port}/rehost";
                
                AppLog.Info($"========================================");
                AppLog.Info($"DIRECT HTTP POST TO /rehost (EXPERIMENTAL)");
                AppLog.Info($"  URL: {url}");
                AppLog.Info($"  Donor license: {donorLicenseBase64.Length} chars");
                AppLog.Info($"  Recipient fingerprint: {fingerprintBase64.Length} chars");
                AppLog.Info($"========================================");

                // Step 4: Create JSON request body (fingerprint is sent as both fingerprint and fingerprints)
                var requestBody = new {
                    fingerprint = fingerprintBase64,
                    fingerprints = fingerprintBase64,
                    license = donorLicenseBase64,
                    password = "",
                    query_time = 1368487351
                };
                
                string jsonRequest = JsonConvert.SerializeObject(requestBody);
                AppLog.Info($"Request JSON length: {jsonRequest.Length} bytes");

                // Step 5: Make HTTP POST request
                using (var client = new HttpClient()) {
                    // The request is limited to 30 seconds, and a timeout ends up in the catch
                    // block below as INTERNAL_ERROR.
                    client.Timeout = TimeSpan.FromSeconds(30);
                    
                    var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                    
                    AppLog.Info($">>> Sending HTTP POST...");
                    var response = await client.PostAsync(url, content);
                    
                    AppLog.Info($"<<< HTTP Status: {(int)response.StatusCode} {response.StatusCode}");
                    
                    if (!response.IsSuccessStatusCode) {
                        string errorBody = await response.Content.ReadAsStringAsync();
                        AppLog.Info($"ERROR: HTTP request failed: {response.ReasonPhrase}");
                        AppLog.Info($"ERROR: Response body: {errorBody}");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }

                    // Step 6: Parse JSON response
                    string responseJson = await response.Content.ReadAsStringAsync();
                    AppLog.Info($"Response JSON: {responseJson.Substring(0, Math.Min(200, responseJson.Length))}...");
                    
                    var responseObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseJson);
                    
                    if (responseObject == null || !responseObject.ContainsKey("data")) {
                        AppLog.Info($"ERROR: Response does not contain 'data' field");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }
                    
                    string licenseBase64 = responseObject["data"]?.ToString();
                    if (string.IsNullOrEmpty(licenseBase64)) {
                        AppLog.Info($"ERROR: 'data' field is null or empty");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }
                    
                    // Step 7: Decode Base64 license
                    byte[] licenseBytes = Convert.FromBase64String(licenseBase64);
                    AppLog.Info($"✅ Successfully decoded license: {licenseBytes.Length} bytes");

                    // Step 8: Save to output file
                    File.WriteAllBytes(outputFileName, licenseBytes);
                    AppLog.Info($"✅ License saved to: {outputFileName}");

                    return Status.GRD_STATUS_OK;
                }
            } catch(Exception ex) {
                AppLog.Info($"EXCEPTION in ExtractForRehostViaDirectHttp: {ex.GetType().Name}: {ex.Message}");
                AppLog.Info($"Stack trace: {ex.StackTrace}");
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Creates a rehost license file for the recipient machine, using the donor license.
        /// Returns a Guardant status (OK on success).
        /// </summary>
        public static Status ExtractForRehostToFileWithRecipient(byte[] donorLicense, string recipientFingerprintFileName, string outputFileName, string serverUrl = null) {
            
            var status = ExtractRecipientFingerprint(recipientFingerprintFileName, out string fingerprintJsonString);
            if (status != Status.GRD_STATUS_OK || string.IsNullOrEmpty(fingerprintJsonString)) {
                return status != Status.GRD_STATUS_OK ? status : Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
            }

            AppLog.Info($"Recipient fingerprint JSON extracted: {fingerprintJsonString.Substring(0, Math.Min(100, fingerprintJsonString.Length))}...");
            AppLog.Info($"Full JSON length: {fingerprintJsonString.Length} characters");

            // This check runs after the fingerprint file has been read, so a missing recipient
            // file is reported before an empty donor.
            if (donorLicense == null || donorLicense.Length == 0) {
                AppLog.Info($"ERROR: Donor license is null or empty");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }

            // The donor license is expected as Base64-encoded bytes and is decoded to raw bytes.
            try {
                // The donor is first taken as Base64 text. If decoding fails, the original bytes
                // are kept and passed on as raw license data.
                string donorLicenseBase64String = System.Text.Encoding.ASCII.GetString(donorLicense);
                donorLicense = Convert.FromBase64String(donorLicenseBase64String);
                AppLog.Info($"Decoded donor license: {donorLicenseBase64String.Length} bytes Base64 → {donorLicense.Length} bytes binary");
            } catch(Exception ex) {
                AppLog.Info($"ERROR: Failed to decode donor license Base64: {ex.Message}");
                AppLog.Info($"Donor license appears to be raw bytes already? First 50 bytes: {BitConverter.ToString(donorLicense, 0, Math.Min(50, donorLicense.Length))}");
                // If decoding fails, assume it's already raw bytes
            }
            if (string.IsNullOrWhiteSpace(fingerprintJsonString)) {
                AppLog.Info($"ERROR: Fingerprint JSON string is null or empty");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }

            // Parse server URL to get host and port
            ParseServerUrl(serverUrl, out string host, out int port);
            // This rejects a blank host or an out-of-range port before the UInt16 cast below.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535) {
                AppLog.Info($"ERROR: Invalid server URL. Host='{host}', Port={port}");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }
            
            var licenseActivator = new LicenseActivator(host, (UInt16)port);

            // Extract Base64 fingerprint directly from JSON
            string fingerprintBase64 = null;
            try {
                var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(fingerprintJsonString);
                if (jsonObject != null && jsonObject.ContainsKey("fingerprints")) {
                    var fingerprintsArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonObject["fingerprints"].ToString());
                    if (fingerprintsArray != null && fingerprintsArray.Count > 0) {
                        // Extract the Base64-encoded fingerprint from the JSON
                        fingerprintBase64 = fingerprintsArray[0]["fingerprint"]?.ToString();
                    }
                }
                
                if (string.IsNullOrEmpty(fingerprintBase64)) {
                    AppLog.Info($"ERROR: Could not extract 'fingerprint' field from JSON");
                    AppLog.Info($"JSON structure: {fingerprintJsonString.Substring(0, Math.Min(500, fingerprintJsonString.Length))}");
                    return Status.GRD_STATUS_INVALID_OPERATION;
                }
                
                AppLog.Info($"Extracted Base64 fingerprint from JSON:");
                AppLog.Info($"  Base64 length: {fingerprintBase64.Length} chars");
                AppLog.Info($"  Base64 preview: {fingerprintBase64.Substring(0, Math.Min(64, fingerprintBase64.Length))}...");
            } catch(Exception ex) {
                AppLog.Info($"ERROR: Failed to parse fingerprint JSON: {ex.Message}");
                AppLog.Info($"Stack trace: {ex.StackTrace}");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }

            AppLog.Info($"Calling SendRehostRequest:");
            AppLog.Info($"  host='{host}', port={port}");
            AppLog.Info($"  donorLicense.Length={donorLicense.Length} bytes");
            AppLog.Info($"  fingerprintBase64.Length={fingerprintBase64.Length} chars (Base64 format)");
            AppLog.Info($"  fingerprint preview: {fingerprintBase64.Substring(0, Math.Min(64, fingerprintBase64.Length))}...");
            AppLog.Info($"");
            AppLog.Info($"========================================");
            AppLog.Info($"DETAILED PRE-CALL DIAGNOSTICS:");
            AppLog.Info($"  donorLicense first 50 bytes (hex): {BitConverter.ToString(donorLicense, 0, Math.Min(50, donorLicense.Length)).Replace("-", " ")}");
            AppLog.Info($"  fingerprintBase64 is valid Base64: {IsValidBase64(fingerprintBase64)}");
            AppLog.Info($"========================================");

            // Now send rehost request to the Control Center
            try {
                byte[] recipientLicense = null;
                AppLog.Info($">>> Calling licenseActivator.SendRehostRequest NOW...");
                // On success, the returned buffer is a JSON wrapper, not license bytes. Its "data"
                // field is decoded below.
                var rehostStatus = licenseActivator.SendRehostRequest(donorLicense, fingerprintBase64, out recipientLicense);
                AppLog.Info($"<<< SendRehostRequest returned: {rehostStatus}");
                if(rehostStatus != Status.GRD_STATUS_OK) {
                    AppLog.Info($"!!! SendRehostRequest FAILED with status: {rehostStatus}");
                    return rehostStatus;
                }
                
                if (recipientLicense == null || recipientLicense.Length == 0) {
                    AppLog.Info($"ERROR: SendRehostRequest returned OK but recipientLicense is null or empty");
                    return Status.GRD_STATUS_INTERNAL_ERROR;
                }

                AppLog.Info($"SendRehostRequest succeeded! Raw response size: {recipientLicense.Length} bytes");

                // The response is a JSON wrapper whose "data" field holds the Base64-encoded license.
                byte[] licenseBytes;
                try {
                    string jsonResponse = System.Text.Encoding.UTF8.GetString(recipientLicense);
                    AppLog.Info($"Response JSON: {jsonResponse.Substring(0, Math.Min(200, jsonResponse.Length))}...");

                    var responseObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonResponse);
                    if (responseObject == null || !responseObject.ContainsKey("data")) {
                        AppLog.Info($"ERROR: Response JSON does not contain 'data' field");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }

                    string licenseBase64 = responseObject["data"]?.ToString();
                    if (string.IsNullOrEmpty(licenseBase64)) {
                        AppLog.Info($"ERROR: 'data' field is null or empty");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }

                    AppLog.Info($"Extracted Base64 license: {licenseBase64.Length} chars");

                    // Decode Base64 → raw license bytes
                    licenseBytes = Convert.FromBase64String(licenseBase64);
                    AppLog.Info($"Decoded license: {licenseBytes.Length} bytes");
                } catch(Exception jsonEx) {
                    AppLog.Info($"ERROR: Failed to parse response JSON: {jsonEx.Message}");
                    AppLog.Info($"Raw response (first 500 bytes): {System.Text.Encoding.UTF8.GetString(recipientLicense, 0, Math.Min(500, recipientLicense.Length))}");
                    return Status.GRD_STATUS_INTERNAL_ERROR;
                }

                // Save the decoded license to the output file
                if (File.Exists(outputFileName)) File.Delete(outputFileName);

                File.WriteAllBytes(outputFileName, licenseBytes);
                AppLog.Info($"Recipient license saved to: {outputFileName}");
                return Status.GRD_STATUS_OK;
            } catch(Exception ex) {
                AppLog.Info($"========================================");
                AppLog.Info($"!!! EXCEPTION in SendRehostRequest !!!");
                AppLog.Info($"Exception type: {ex.GetType().FullName}");
                AppLog.Info($"Exception message: {ex.Message}");
                AppLog.Info($"Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null) {
                    AppLog.Info($"Inner exception: {ex.InnerException.GetType().FullName}");
                    AppLog.Info($"Inner message: {ex.InnerException.Message}");
                    AppLog.Info($"Inner stack: {ex.InnerException.StackTrace}");
                }
                AppLog.Info($"========================================");
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Sends a rehost request with the donor license file and the recipient fingerprint,
        /// then installs the resulting license on this machine.
        /// </summary>
        public static Status ApplyRehostWithRecipient(string donorLicenseFileName, string recipientFingerprintFileName, string serverUrl = null) {
            
            // Read the donor license
            byte[] donorLicense = File.ReadAllBytes(donorLicenseFileName);
            
            var status = ExtractRecipientFingerprint(recipientFingerprintFileName, out string fingerprintJsonString);
            if (status != Status.GRD_STATUS_OK || string.IsNullOrEmpty(fingerprintJsonString)) {
                return status != Status.GRD_STATUS_OK ? status : Status.GRD_STATUS_INVALID_PARAMETER_VALUE;
            }

            // Parse server URL to get host and port
            ParseServerUrl(serverUrl, out string host, out int port);
            // The port is always 80 or 443 after ParseServerUrl, so the cast is exact.
            var licenseActivator = new LicenseActivator(host, (UInt16)port);

            // Extract Base64 fingerprint directly from JSON
            string fingerprintBase64 = null;
            try {
                var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(fingerprintJsonString);
                if (jsonObject != null && jsonObject.ContainsKey("fingerprints")) {
                    var fingerprintsArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonObject["fingerprints"].ToString());
                    if (fingerprintsArray != null && fingerprintsArray.Count > 0) {
                        // Extract the Base64-encoded fingerprint from the JSON
                        fingerprintBase64 = fingerprintsArray[0]["fingerprint"]?.ToString();
                    }
                }
                
                if (string.IsNullOrEmpty(fingerprintBase64)) {
                    AppLog.Info($"ERROR: Could not extract 'fingerprint' field from JSON");
                    AppLog.Info($"JSON structure: {fingerprintJsonString.Substring(0, Math.Min(500, fingerprintJsonString.Length))}");
                    return Status.GRD_STATUS_INVALID_OPERATION;
                }
                
                AppLog.Info($"Extracted Base64 fingerprint from JSON:");
                AppLog.Info($"  Base64 length: {fingerprintBase64.Length} chars");
                AppLog.Info($"  Base64 preview: {fingerprintBase64.Substring(0, Math.Min(64, fingerprintBase64.Length))}...");
            } catch(Exception ex) {
                AppLog.Info($"ERROR: Failed to parse fingerprint JSON: {ex.Message}");
                AppLog.Info($"Stack trace: {ex.StackTrace}");
                return Status.GRD_STATUS_INVALID_OPERATION;
            }

            // Get the license as a byte[] and install it for the recipient
            AppLog.Info($"Calling SendRehostRequest for recipient machine...");
            AppLog.Info($"  host={host}, port={port}");
            AppLog.Info($"  donorLicense.Length={donorLicense.Length} bytes");
            AppLog.Info($"  fingerprintBase64.Length={fingerprintBase64.Length} chars (Base64 format)");
            AppLog.Info($"  fingerprint preview: {fingerprintBase64.Substring(0, Math.Min(64, fingerprintBase64.Length))}...");
            
            try {
                byte[] recipientLicense = null;
                var rehostStatus = licenseActivator.SendRehostRequest(donorLicense, fingerprintBase64, out recipientLicense);
                AppLog.Info($"SendRehostRequest returned: {rehostStatus}");
                if(rehostStatus != Status.GRD_STATUS_OK) {
                    AppLog.Info($"SendRehostRequest failed with status: {rehostStatus}");
                    return rehostStatus;
                }
                
                if (recipientLicense == null || recipientLicense.Length == 0) {
                    AppLog.Info($"ERROR: SendRehostRequest returned OK but recipientLicense is null or empty");
                    return Status.GRD_STATUS_INTERNAL_ERROR;
                }

                AppLog.Info($"SendRehostRequest succeeded! Raw response size: {recipientLicense.Length} bytes");

                // The response is a JSON wrapper whose "data" field holds the Base64-encoded license.
                byte[] licenseBytes;
                try {
                    string jsonResponse = System.Text.Encoding.UTF8.GetString(recipientLicense);
                    AppLog.Info($"Response JSON: {jsonResponse.Substring(0, Math.Min(200, jsonResponse.Length))}...");

                    var responseObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonResponse);
                    if (responseObject == null || !responseObject.ContainsKey("data")) {
                        AppLog.Info($"ERROR: Response JSON does not contain 'data' field");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }

                    string licenseBase64 = responseObject["data"]?.ToString();
                    if (string.IsNullOrEmpty(licenseBase64)) {
                        AppLog.Info($"ERROR: 'data' field is null or empty");
                        return Status.GRD_STATUS_INTERNAL_ERROR;
                    }

                    AppLog.Info($"Extracted Base64 license: {licenseBase64.Length} chars");

                    // Decode Base64 → raw license bytes
                    licenseBytes = Convert.FromBase64String(licenseBase64);
                    AppLog.Info($"Decoded license: {licenseBytes.Length} bytes");
                } catch(Exception jsonEx) {
                    AppLog.Info($"ERROR: Failed to parse response JSON: {jsonEx.Message}");
                    AppLog.Info($"Raw response (first 500 bytes): {System.Text.Encoding.UTF8.GetString(recipientLicense, 0, Math.Min(500, recipientLicense.Length))}");
                    return Status.GRD_STATUS_INTERNAL_ERROR;
                }

                // Install the decoded license
                rehostStatus = GrdlicApi.InstallLicense(licenseBytes);
                AppLog.Info($"InstallLicense returned: {rehostStatus}");
                return rehostStatus;
            } catch(Exception ex) {
                AppLog.Info($"SendRehostRequest exception: {ex.GetType().Name}: {ex.Message}");
                AppLog.Info($"Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null) {
                    AppLog.Info($"Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }

        // Parses a server URL into host and port for use with LicenseActivator and the Guardant license DLL.
        // Accepted forms:
        //   - null/empty              -> localhost:443
        //   - https://host            -> port 443
        //   - host                    -> port 443
        //   - https://host/path?q=x   -> path/query/fragment are ignored
        //   - host:port               -> the given port is used
        //   - http://host             -> port 80
        // Bracketed IPv6 hosts (e.g. "[::1]:80") are supported; brackets are preserved in host.
        // Only ports 443 and 80 are accepted. Falls back to localhost:443 when parsing fails.
        private static void ParseServerUrl(string serverUrl, out string host, out int port) {
            string error;
            bool isHttps;
            // Any parse failure is logged and replaced with localhost:443, so callers never see an
            // error.
            if (TryParseServerUrl(serverUrl, out host, out port, out isHttps, out error)) return;
            AppLog.Info("ParseServerUrl: failed to parse '" + serverUrl + "': " + error + ". Falling back to localhost:443.");
            host = "localhost";
            port = 443;
        }

        // Full parser: also reports whether the scheme is HTTPS.
        // 'error' contains the reason for failed parses.
        internal static bool TryParseServerUrl(string serverUrl, out string host, out int port, out bool isHttps, out string error) {
            host = "localhost";
            port = 443;
            isHttps = true;
            error = null;
            // Null or blank input is a success with the defaults localhost, 443 and HTTPS.
            if(String.IsNullOrWhiteSpace(serverUrl)) return true; // empty -> defaults

            string s = serverUrl.Trim();
            int schemeIdx = s.IndexOf("://");
            bool hasScheme = schemeIdx >= 0;
            bool isHttp = s.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            isHttps = hasScheme ? s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) : true;
            if(hasScheme) s = s.Substring(schemeIdx + 3);

            // Strip path/query/fragment
            int pathIdx = s.IndexOfAny(new[] { '/', '?', '#' });
            // The first '/', '?' or '#' ends the authority. For example, "srv:80/api?a=1" becomes
            // "srv:80".
            if(pathIdx >= 0) s = s.Substring(0, pathIdx);

            if(s.StartsWith("[")) {
                // Bracketed IPv6, optionally with port: [::1]:80
                int close = s.IndexOf(']');
                if(close < 0) {
                    error = "IPv6 address is missing closing bracket";
                    return false;
                }
                // The brackets stay in host. For example, "[::1]:80" gives host "[::1]" and port
                // 80.
                host = s.Substring(0, close + 1);
                string after = close + 1 < s.Length ? s.Substring(close + 1) : String.Empty;
                if(after.StartsWith(":")) {
                    // A port that is not numeric fails the parse instead of falling back to the
                    // default.
                    if(!Int32.TryParse(after.Substring(1), out var p)) { error = "Invalid port in URL '" + serverUrl + "'"; return false; }
                    port = p;
                } else if(!String.IsNullOrEmpty(after)) {
                    error = "Invalid characters after IPv6 address in URL '" + serverUrl + "'";
                    return false;
                }
            } else {
                // host-only or host:port (IPv4 / hostname)
                int colon = s.LastIndexOf(':');
                if(colon >= 0 && colon < s.Length - 1) {
                    host = s.Substring(0, colon);
                    if(!Int32.TryParse(s.Substring(colon + 1), out var p)) { error = "Invalid port in URL '" + serverUrl + "'"; return false; }
                    port = p;
                } else {
                    host = s;
                    // http:// without explicit port -> 80
                    if(isHttp && !isHttps) port = 80;
                }
            }

            if(String.IsNullOrWhiteSpace(host)) { error = "Host is empty"; return false; }
            // Any port other than 80 or 443 fails. For example, "srv:8080" fails here, and
            // ParseServerUrl then falls back to localhost:443.
            if(port != 443 && port != 80) {
                error = "Unsupported port " + port + " in URL '" + serverUrl + "'. Only ports 443 (HTTPS) and 80 (HTTP) are supported.";
                return false;
            }
            return true;
        }

        // Reachability check against the Guardant activation server.
        // Reuses ApiResult<TData> for consistency with ApiService.
        public static ApiResult<bool> CheckActivationServerReachable(string serverUrl = null) {
            ParseServerUrl(serverUrl, out string host, out int port);
            AppLog.Info($"[Guardant] CheckActivationServerReachable: host='{host}', port={port}");
            try {
                // Lightweight probe: any returned status means the server could be reached.
                var la = new LicenseActivator(host, (UInt16)port);
                // License id 0 serves only as a probe. Any status that comes back, including an
                // error status, counts as reachable, and only an exception means unreachable.
                var status = la.CheckUpdateIsAvailable(0);
                AppLog.Info($"[Guardant] CheckActivationServerReachable: server {host}:{port} responded with status {status}");
                return ApiResult<bool>.Ok(true);
            } catch(Exception ex) {
                AppLog.Info($"[Guardant] CheckActivationServerReachable: failed to reach {host}:{port}: {ex.GetType().Name}: {ex.Message}");
                return ApiResult<bool>.Fail(ApiErrorKind.Network, $"Activation server {host}:{port} is unreachable");
            }
        }

        /// <summary>
        /// This returns the activator's status unchanged. Exceptions are not caught here.
        /// </summary>
        public static Status CheckUpdateIsAvailable(uint licenseId, string serverUrl = null) {
            ParseServerUrl(serverUrl, out string host, out int port);
            AppLog.Info($"[Guardant] CheckUpdateIsAvailable: licenseId={licenseId}, serverUrl='{serverUrl}', host='{host}', port={port}");
            var la = new LicenseActivator(host, (UInt16)port);
            var status = la.CheckUpdateIsAvailable(licenseId);
            AppLog.Info($"[Guardant] CheckUpdateIsAvailable: licenseId={licenseId} -> {status}");
            return status;
        }

        /// <summary>
        /// Exceptions from the activator reach the caller, unlike in ActivateOnline.
        /// </summary>
        public static Status UpdateLicense(uint licenseId, string serverUrl = null) {
            ParseServerUrl(serverUrl, out string host, out int port);
            AppLog.Info($"[Guardant] UpdateLicense: licenseId={licenseId}, serverUrl='{serverUrl}', host='{host}', port={port}");
            var la = new LicenseActivator(host, (UInt16)port);
            var status = la.Update(licenseId);
            AppLog.Info($"[Guardant] UpdateLicense: licenseId={licenseId} -> {status}");
            return status;
        }

        /// <summary>
        /// This goes through the activation server, unlike RemoveLicenseLocally, which calls the
        /// DLL directly.
        /// </summary>
        public static Status RemoveLicense(uint licenseId, string serverUrl = null) {
            ParseServerUrl(serverUrl, out string host, out int port);
            AppLog.Info($"[Guardant] RemoveLicense: licenseId={licenseId}, serverUrl='{serverUrl}', host='{host}', port={port}");
            var la = new LicenseActivator(host, (UInt16)port);
            var status = la.Remove(licenseId);
            AppLog.Info($"[Guardant] RemoveLicense: licenseId={licenseId} -> {status}");
            return status;
        }

        /// <summary>
        /// Removes the license from this machine only via GrdLicenseRemove.
        /// </summary>
        public static Status RemoveLicenseLocally(uint licenseId) {
            AppLog.Info($"[Guardant] RemoveLicenseLocally: licenseId={licenseId}");
            // The native int return value is cast straight to Status.
            var status = (Status)GrdLicenseRemove(licenseId);
            AppLog.Info($"[Guardant] RemoveLicenseLocally: licenseId={licenseId} -> {status}");
            return status;
        }

        public static Status ActivateOnline(string serialNumber, ContactInfo contactInfo, out uint outLicenseId, out string errorMessage, string serverUrl = null) {
            outLicenseId = 0;
            errorMessage = null;
            // A blank serial returns at once, and errorMessage stays null.
            if (String.IsNullOrWhiteSpace(serialNumber))
                return Status.GRD_STATUS_INVALID_OPERATION;

            ParseServerUrl(serverUrl, out string host, out int port);
            AppLog.Info($"[Guardant] ActivateOnline: serialLength={serialNumber.Length}, serverUrl='{serverUrl}', host='{host}', port={port}");
            var la = new LicenseActivator(host, (UInt16)port);
            // Missing contact data is sent as empty strings, and the last field is always empty.
            var customerInfo = new CustomerInfo(
                contactInfo?.FirstName ?? String.Empty,
                contactInfo?.LastName ?? String.Empty,
                contactInfo?.Mail ?? String.Empty,
                contactInfo?.Organization ?? String.Empty,
                String.Empty);

            try {
                var status = la.Activate(serialNumber, customerInfo, out outLicenseId);
                AppLog.Info($"[Guardant] ActivateOnline: status={status}, licenseId={outLicenseId}");
                return status;
            } catch (Exception ex) {
                // errorMessage is set only when an exception is thrown. A non-OK status leaves it
                // null.
                errorMessage = ex.Message;
                AppLog.Info($"[Guardant] ActivateOnline threw: {ex.GetType().Name}: {ex.Message}");
                // outLicenseId is reset because Activate may already have written to it before
                // throwing.
                outLicenseId = 0;
                return Status.GRD_STATUS_INTERNAL_ERROR;
            }
        }
    }
}
