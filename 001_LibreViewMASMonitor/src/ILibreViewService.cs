/*
 * Declares the WCF service contract, whose two operations each take one string naming services or
 * processes to stop and return a response model.
 */
using System.ServiceModel;

using LibreViewMASMonitor.Models;

namespace LibreViewMASMonitor
{
    [ServiceContract(Namespace = "http://LibreViewService")]
    interface ILibreViewService
    {
        [OperationContract]
        LibreViewServiceResponseModel StopServices(string cytebexServicesString);

        [OperationContract]
        LibreViewServiceResponseModel StopProcesses(string cytebexProcessesString);
    }
}
