/*
 * Turns an exception's numeric error code into key/value pairs for an error report. From picks one
 * source of the code by exception type, and each TryGet method yields the code only when it
 * carries information. The matching TryGetKVPs method then passes the code and a property name to
 * TryGetHResult. That method decodes the code with the Elmah.Io HResult parser into hex, facility
 * and code entries. Every step catches its own failures, so a bad exception yields no pairs or a
 * bare hex value rather than an error.
 */
using System;
using System.Collections.Generic;

using Elmah.Io.HResults;

using System.Runtime.InteropServices;

namespace Zennorio.ErrorReport
{
    internal static class AdditionalExceptionInfo
    {
        /// <summary>
        /// Built once from a new exception made with no arguments. A code equal to this baseline is
        /// treated as carrying nothing specific and is skipped.
        /// </summary>
        private static readonly int Default_SystemException_HResult = (new SystemException()).HResult;
        /// <summary>
        /// Baseline for ExternalException.ErrorCode, taken the same way as the field above.
        /// </summary>
        private static readonly int Default_ExternalException_ErrorCode = (new ExternalException()).ErrorCode;

        /// <summary>
        /// Returns an empty sequence for null input or when no usable code is found. Otherwise it
        /// returns the pairs for the first matching source only.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> From(Exception exception)
        {
            if (exception == null)
                return Array.Empty<KeyValuePair<string, string>>();

            // Win32Exception derives from ExternalException, which derives from SystemException,
            // so the most derived type is tested first. With any other order, the broader checks
            // would claim it and report the wrong property name.
            if (TryGet_Win32Exception_NativeErrorCode(exception: exception, errorCode: out int errorCode))
                return TryGetKVPs_Win32Exception_NativeErrorCode(errorCode: errorCode);
            if (TryGet_ExternalException_ErrorCode(exception: exception, errorCode: out errorCode))
                return TryGetKVPs_ExternalException_ErrorCode(errorCode: errorCode);
            if (TryGet_SystemException_HResult(exception: exception, errorCode: out errorCode))
                return TryGetKVPs_SystemException_HResult(errorCode: errorCode);

            return Array.Empty<KeyValuePair<string, string>>();
        }

        #region TryGet_SystemException_HResult

        private static bool TryGet_SystemException_HResult(Exception exception, out int errorCode)
        {
            try
            {
                if (exception is SystemException systemException)
                {
                    errorCode = systemException.HResult;
                    // Rejects zero and the constructor default, so a plain SystemException adds no
                    // entries.
                    return
                        errorCode != 0 &&
                        errorCode != Default_SystemException_HResult;
                }
            }
            catch
            {
                // Just don't die because of this
            }

            errorCode = 0;
            return false;
        }

        private static IEnumerable<KeyValuePair<string, string>> TryGetKVPs_SystemException_HResult(int errorCode)
        {
            return TryGetHResult(HRESULT: errorCode, exceptionPropertyName: "HResult");
        }
        #endregion

        #region TryGet_ExternalException_ErrorCode
        
        private static bool TryGet_ExternalException_ErrorCode(Exception exception, out int errorCode)
        {
            try
            {
                if (exception is ExternalException externalException)
                {
                    errorCode = externalException.ErrorCode;
                    return
                        errorCode != 0 &&
                        errorCode != Default_ExternalException_ErrorCode;
                }
            }
            catch
            {
                // Just don't die because of this
            }

            errorCode = 0;
            return false;
        }

        private static IEnumerable<KeyValuePair<string, string>> TryGetKVPs_ExternalException_ErrorCode(int errorCode)
        {
            return TryGetHResult(HRESULT: errorCode, exceptionPropertyName: "ErrorCode");
        }
        #endregion

        #region TryGet_Win32Exception_NativeErrorCode

        private static bool TryGet_Win32Exception_NativeErrorCode(Exception exception, out int errorCode)
        {
            try
            {
                if (exception is System.ComponentModel.Win32Exception win32Exception)
                {
                    errorCode = win32Exception.NativeErrorCode;
                    // Unlike the other two sources, only zero is rejected here; there is no
                    // baseline comparison.
                    return errorCode != 0;
                }
            }
            catch
            {
                // Just don't die because of this
            }

            errorCode = 0;
            return false;
        }

        private static IEnumerable<KeyValuePair<string, string>> TryGetKVPs_Win32Exception_NativeErrorCode(int errorCode)
        {
            return TryGetHResult(HRESULT: errorCode, exceptionPropertyName: "NativeErrorCode");
        }
        #endregion

        #region TryGetHResult

        /// <summary>
        /// Yields one to four pairs whose keys are prefixed with exceptionPropertyName. For
        /// "ErrorCode" they are "ErrorCode", "ErrorCode_FacilityName", "ErrorCode_CodeName" and
        /// "ErrorCode_CodeDescription". The facility and code entries appear only when the parser
        /// recognises them.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> TryGetHResult(int HRESULT, string exceptionPropertyName)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>(capacity: 3);

            try
            {
                // HRESULT relevant for Exception:
                // ===============================
                // 0x80004005L = E_FAIL (The default HRESULT value for all compliant COM driven exception types.)
                // https://docs.microsoft.com/en-au/dotnet/api/system.exception.hresult

                HResult hResult = HResult.Parse(HRESULT);

                result.Add(ToKVP(key: exceptionPropertyName, value: hResult.Hex));

                if (hResult.Facility.IsMatch)
                    result.Add(ToKVP(key: exceptionPropertyName + "_FacilityName", value: hResult.Facility.Name));

                if (hResult.Code.IsMatch)
                {
                    result.Add(ToKVP(key: exceptionPropertyName + "_CodeName", value: hResult.Code.Name));

                    // The description is wrapped in double quotes, so a null description becomes a
                    // quoted empty string.
                    result.Add(ToKVP(key: exceptionPropertyName + "_CodeDescription", value: "\"" + (hResult.Code.Description ?? string.Empty) + "\""));
                }
            }
            catch
            {
                // Drops any pairs added before the failure, leaving just the raw code, so the
                // output is never half decoded.
                result.Clear();
                result.Add(ToKVP(key: exceptionPropertyName, value: GetSafeHexString(errorCode: HRESULT)));
            }

            return result;
        }
        #endregion

        #region Helper methods

        private static string GetSafeHexString(int errorCode)
        {
            // Eight uppercase hex digits from the raw bits: 255 gives "0x000000FF" and -1 gives
            // "0xFFFFFFFF".
            return "0x" + errorCode.ToString("X8");
        }

        private static KeyValuePair<string, string> ToKVP(string key, string value)
        {
            // Null keys or values become empty strings, so callers never receive nulls.
            return new KeyValuePair<string, string>(
                key: key ?? string.Empty,
                value: value ?? string.Empty
            );
        }
        #endregion
    }
}
