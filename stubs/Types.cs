// Stand-in for Windows' WMI: options, types and errors.
namespace System.Management {
    /// <summary>
    /// Holds only two of the library's CimType members, numbered differently from it.
    /// </summary>
    public enum CimType {
        UInt32,
        String
    }

    public enum PutType {
        UpdateOrCreate
    }

    public class PutOptions {
        public PutType Type { get; set; }
    }

    public class DeleteOptions {
        public TimeSpan Timeout { get; set; }
    }

    public enum ManagementStatus {
        NotFound,
        InvalidNamespace,
        InvalidClass,
        InvalidQuery
    }

    public class ManagementException : SystemException {
        internal ManagementException(ManagementStatus errorCode) : base(errorCode.ToString()) {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; private set; }
    }
}
