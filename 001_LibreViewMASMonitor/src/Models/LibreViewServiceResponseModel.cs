/*
 * Carries the outcome of a contract call back to the caller as a status code, a message and an
 * untyped result. All three are marked as data members for serialization, and the nested enum
 * lists the possible status codes.
 */
using System.Runtime.Serialization;

namespace LibreViewMASMonitor.Models
{
    public class LibreViewServiceResponseModel
    {
        public LibreViewServiceResponseModel()
        {
        }

        public LibreViewServiceResponseModel(ServiceResponseCode status, string message, object result)
        {
            Status = status;
            Message = message;
            Result = result;
        }

        [DataMember]
        public ServiceResponseCode Status { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public object Result { get; set; }

        public enum ServiceResponseCode
        {
            MASNotRunning,
            MASRunning,
            MASStopped,
            UnexpectedError
        }
    }
}
