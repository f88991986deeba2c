// Stand-in for the Elmah.Io.HResults package (not served by the package registry here).
// Only the members AdditionalExceptionInfo reads: HResult.Parse(int), Hex, Facility and Code.
// The bits are decoded for real (severity bit 31, facility bits 16-28, code bits 0-15); names are
// known for the facilities and codes that Windows documents as common, otherwise IsMatch is false
// and Name is the number.
using System.Collections.Generic;
using System.Globalization;

namespace Elmah.Io.HResults
{
    public class HResult
    {
        private static readonly Dictionary<int, string> FacilityNames = new Dictionary<int, string>
        {
            { 0, "FACILITY_NULL" }, { 1, "FACILITY_RPC" }, { 2, "FACILITY_DISPATCH" }, { 3, "FACILITY_STORAGE" },
            { 4, "FACILITY_ITF" }, { 7, "FACILITY_WIN32" }, { 8, "FACILITY_WINDOWS" }, { 9, "FACILITY_SECURITY" },
            { 10, "FACILITY_CONTROL" }, { 11, "FACILITY_CERT" }, { 12, "FACILITY_INTERNET" },
            { 13, "FACILITY_MEDIASERVER" }, { 14, "FACILITY_MSMQ" }, { 15, "FACILITY_SETUPAPI" },
            { 16, "FACILITY_SCARD" }, { 17, "FACILITY_COMPLUS" }, { 18, "FACILITY_AAF" }, { 19, "FACILITY_URT" },
            { 20, "FACILITY_ACS" }, { 21, "FACILITY_DPLAY" }, { 22, "FACILITY_UMI" }, { 23, "FACILITY_SXS" },
            { 24, "FACILITY_WINDOWS_CE" }, { 25, "FACILITY_HTTP" }, { 31, "FACILITY_USERMODE_FILTER_MANAGER" },
            { 32, "FACILITY_BACKGROUNDCOPY" }, { 33, "FACILITY_CONFIGURATION" }, { 80, "FACILITY_WINDOWSUPDATE" },
        };

        // Codes are looked up together with their facility: (facility << 16) | code.
        private static readonly Dictionary<int, (string name, string description)> CodeNames = new Dictionary<int, (string, string)>
        {
            { 0x0000_4001, ("E_NOTIMPL", "Not implemented") },
            { 0x0000_4002, ("E_NOINTERFACE", "No such interface supported") },
            { 0x0000_4003, ("E_POINTER", "Pointer that is not valid") },
            { 0x0000_4004, ("E_ABORT", "Operation aborted") },
            { 0x0000_4005, ("E_FAIL", "Unspecified failure") },
            { 0x0000_FFFF, ("E_UNEXPECTED", "Unexpected failure") },
            { 0x0007_0002, ("ERROR_FILE_NOT_FOUND", "The system cannot find the file specified.") },
            { 0x0007_0003, ("ERROR_PATH_NOT_FOUND", "The system cannot find the path specified.") },
            { 0x0007_0005, ("ERROR_ACCESS_DENIED", "Access is denied.") },
            { 0x0007_0006, ("ERROR_INVALID_HANDLE", "The handle is invalid.") },
            { 0x0007_000E, ("ERROR_OUTOFMEMORY", "Not enough memory resources are available to complete this operation.") },
            { 0x0007_0015, ("ERROR_NOT_READY", "The device is not ready.") },
            { 0x0007_0020, ("ERROR_SHARING_VIOLATION", "The process cannot access the file because it is being used by another process.") },
            { 0x0007_0021, ("ERROR_LOCK_VIOLATION", "The process cannot access the file because another process has locked a portion of the file.") },
            { 0x0007_0057, ("ERROR_INVALID_PARAMETER", "The parameter is incorrect.") },
            { 0x0007_0070, ("ERROR_DISK_FULL", "There is not enough space on the disk.") },
            { 0x0007_0079, ("ERROR_SEM_TIMEOUT", "The semaphore timeout period has expired.") },
            { 0x0007_00B7, ("ERROR_ALREADY_EXISTS", "Cannot create a file when that file already exists.") },
            { 0x0007_03E3, ("ERROR_OPERATION_ABORTED", "The I/O operation has been aborted because of either a thread exit or an application request.") },
            { 0x0007_048F, ("ERROR_DEVICE_NOT_CONNECTED", "The device is not connected.") },
            { 0x0007_04C7, ("ERROR_CANCELLED", "The operation was canceled by the user.") },
            { 0x0013_1500, ("COR_E_EXCEPTION", "Base class for all exceptions in the runtime.") },
            { 0x0013_1509, ("COR_E_INVALIDOPERATION", "The operation is not valid due to the current state of the object.") },
            { 0x0013_1620, ("COR_E_IO", "An I/O error occurred.") },
        };

        private HResult(int value)
        {
            Value = value;
            int facility = (value >> 16) & 0x1FFF;
            int code = value & 0xFFFF;

            Facility = new Facility(facility, FacilityNames.TryGetValue(facility, out var facilityName) ? facilityName : null);

            int key = (facility << 16) | code;
            Code = CodeNames.TryGetValue(key, out var known)
                ? new Code(code, known.name, known.description)
                : new Code(code, null, null);
        }

        public static HResult Parse(int hresult) => new HResult(hresult);

        private int Value { get; }

        public string Hex => "0x" + Value.ToString("X8", CultureInfo.InvariantCulture);

        public Facility Facility { get; }

        public Code Code { get; }
    }

    public class Facility
    {
        internal Facility(int identifier, string name)
        {
            IsMatch = name != null;
            Name = name ?? identifier.ToString(CultureInfo.InvariantCulture);
        }

        public bool IsMatch { get; }

        public string Name { get; }
    }

    public class Code
    {
        internal Code(int identifier, string name, string description)
        {
            IsMatch = name != null;
            Name = name ?? identifier.ToString(CultureInfo.InvariantCulture);
            Description = description;
        }

        public bool IsMatch { get; }

        public string Name { get; }

        public string Description { get; }
    }
}
