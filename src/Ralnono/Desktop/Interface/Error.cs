using System.ServiceModel;

namespace Ralnono.Desktop.Interface
{
    /// <summary>
    /// The error the reader code throws. As a FaultException it reaches the caller with the code,
    /// and the details if any, as the fault's reason.
    /// </summary>
    public class Error : FaultException
    {
        public enum Codes
        {
            ReaderDoesNotRespond,
            InvalidReaderResponse,
            FirmwareUploadError,
            ReaderNotFound,
            NotSupported,
        }

        public Error(Codes code) : this(code, null)
        {
        }

        public Error(Codes code, string details) :
            base(details == null ? code.ToString() : code + ": " + details)
        {
        }
    }
} // namespace Ralnono.Desktop.Interface
