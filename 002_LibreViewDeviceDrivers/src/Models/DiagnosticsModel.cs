/*
 * Plain settable properties with no logic, describing the application and assist versions,
 * install, operating system, proxy choices and extraction time; an instance rides inside the
 * upload payload.
 */
using LibreViewDeviceDrivers.Helpers;
using System;

namespace LibreViewDeviceDrivers.Models
{
    class DiagnosticsModel
    {
        public string ApplicationVersion { get; set; }
        public string AutoAssistVersion { get; set; }
        public int DataExtractionTime { get; set; }
        public string InstallId { get; set; }
        public string InstallType { get; set; }
        public bool IsOperatingSystem64Bit { get; set; }
        public string OperatingSystem { get; set; }
        public bool UseDefaultProxy { get; set; }
        public bool UseProxy { get; set; }
    }
}
