namespace LibreViewDeviceDrivers.LibreViewService
{
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using LibreViewMASMonitor.Models;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace = "http://LibreViewService", ConfigurationName = "LibreViewService.ILibreViewService")]
    public interface ILibreViewService
    {
        [OperationContractAttribute(Action = "http://LibreViewService/ILibreViewService/StopServices", ReplyAction = "http://LibreViewService/ILibreViewService/StopServicesResponse")]
        [ServiceKnownTypeAttribute(typeof(LibreViewServiceResponseModel.ServiceResponseCode))]
        LibreViewServiceResponseModel StopServices(string cytebexServicesString);

        [OperationContractAttribute(Action = "http://LibreViewService/ILibreViewService/StopServices", ReplyAction = "http://LibreViewService/ILibreViewService/StopServicesResponse")]
        Task<LibreViewServiceResponseModel> StopServicesAsync(string cytebexServicesString);

        [OperationContractAttribute(Action = "http://LibreViewService/ILibreViewService/StopProcesses", ReplyAction = "http://LibreViewService/ILibreViewService/StopProcessesResponse")]
        [ServiceKnownTypeAttribute(typeof(LibreViewServiceResponseModel.ServiceResponseCode))]
        LibreViewServiceResponseModel StopProcesses(string cytebexProcessesString);

        [OperationContractAttribute(Action = "http://LibreViewService/ILibreViewService/StopProcesses", ReplyAction = "http://LibreViewService/ILibreViewService/StopProcessesResponse")]
        Task<LibreViewServiceResponseModel> StopProcessesAsync(string cytebexProcessesString);
    }
}
