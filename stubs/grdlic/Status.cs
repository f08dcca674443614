// Stand-in for the licensing SDK's .NET wrapper (assembly grdlic.dotnet): the statuses its calls
// return. Only the members the program names, and those this stand-in returns, are here; the
// values are this stand-in's own. native/grdlic.c keeps the same numbers for its messages.
namespace grdlic {
    public enum Status {
        GRD_STATUS_OK = 0,
        GRD_STATUS_INVALID_PARAMETER_VALUE = 3,
        GRD_STATUS_INVALID_OPERATION = 4,
        GRD_STATUS_INTERNAL_ERROR = 5,
        // No licence in the local store matches the query, or the licence to remove is not there.
        GRD_STATUS_LICENSE_NOT_FOUND = 10,
        // The serial number is not five groups of six letters or digits joined by '-'.
        GRD_STATUS_INVALID_SERIAL_NUMBER_FORMAT = 11,
        GRD_STATUS_LICENSE_IS_BANNED = 26,
        REHOST_IS_NOT_ALLOWED = 30,
        // The licence server refuses every call that grants, renews or moves a licence.
        GRD_STATUS_LICENSE_SERVER_REFUSED = 40,
    }

    // Bits of the visibility filter's dongleModel mask; software licences report the DL model.
    public enum DongleModel {
        GRD_DONGLE_MODEL_SIGN = 0x80,
        GRD_DONGLE_MODEL_DL = 0x400,
    }

    public enum GrdDriverType {
        GRD_DRIVER_TYPE_UNKNOWN = 0,
        GRD_DRIVER_TYPE_HID = 1,
        GRD_DRIVER_TYPE_VENDOR = 2,
    }

    // Vendor codes that filter the licence report; public code 0 matches any vendor.
    public class VendorCodes {
        public VendorCodes(uint publicCode, uint readCode, uint writeCode) {
            PublicCode = publicCode;
            ReadCode = readCode;
            WriteCode = writeCode;
        }

        public uint PublicCode { get; }
        public uint ReadCode { get; }
        public uint WriteCode { get; }
    }

    public class CustomerInfo {
        public CustomerInfo(string firstName, string lastName, string email, string company, string phone) {
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            Company = company;
            Phone = phone;
        }

        public string FirstName { get; }
        public string LastName { get; }
        public string Email { get; }
        public string Company { get; }
        public string Phone { get; }
    }
}
