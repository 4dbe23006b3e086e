/*
 * Gives two lookup tables keyed by ServiceType, both public, static and writable. One maps each
 * service to the process names it runs, and the other maps it to the full path of its NLog.config
 * under the VideoBank folder in Program Files. ServiceType.None appears in both with an empty
 * value. Any ServiceType missing from a table makes its indexer throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

namespace MatrixController.Library.Enums
{
    /// <summary>
    /// Per service type: the applications (process names) a service runs, and the NLog configuration file of the service
    /// </summary>
    public static class ServiceApplicationDictionary
    {
        /// <summary>
        /// Ends with a backslash so the paths below can be appended with no separator. In a 32-bit
        /// process on 64-bit Windows, SpecialFolder.ProgramFiles resolves to the x86 Program Files
        /// folder.
        /// </summary>
        private static readonly string ServicesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\VideoBank\";

        /// <summary>
        /// Each service maps to a one-element list of process names. None maps to an empty list, so
        /// a lookup for it yields nothing to match.
        /// </summary>
        public static Dictionary<ServiceType, List<string>> DicServiceApplication = new Dictionary<ServiceType, List<string>>
        {
            { ServiceType.Director, new List<string> { "VBDCS_Director" } },
            { ServiceType.DB_Access, new List<string> { "VBDCS_DB_Access" } },
            { ServiceType.ProdGen, new List<string> { "VBDCS_ProdGen" } },
            { ServiceType.StreamRawCapture, new List<string> { "VBDCS_StreamRawCapture" } },
            { ServiceType.XcodeCap, new List<string> { "VBDCS_XcodeCap" } },
            { ServiceType.XcodeRestream, new List<string> { "VBDCS_XcodeRestream" } },
            { ServiceType.VirtualLogger, new List<string> { "VBDCS_VirtualLogger" } },
            { ServiceType.TelemetryService, new List<string> { "VBDCS_Telemetry" } },
            { ServiceType.VBController, new List<string> { "VBController" } },
            { ServiceType.LoadbalancingService, new List<string> { "VBDCS_Loadbalancing" } },
            { ServiceType.VideoEnhancement, new List<string> { "VBDCS_VideoEnhancement" } },
            { ServiceType.Processor, new List<string> { "VBDCS_Processor" } },
            { ServiceType.None, new List<string>() }
        };

        /// <summary>
        /// For example, when Program Files is C:\Program Files, the Director entry is C:\Program
        /// Files\VideoBank\VBDCS_Director_Service\NLog.config. The VirtualLogger and VBController
        /// folders have no _Service suffix. None maps to string.Empty rather than to a path.
        /// </summary>
        public static Dictionary<ServiceType, string> DicServicesDirectoryPath = new Dictionary<ServiceType, string>
        {
            { ServiceType.Director, ServicesFolder + @"VBDCS_Director_Service\NLog.config" },
            { ServiceType.DB_Access, ServicesFolder + @"VBDCS_DB_Access_Service\NLog.config" },
            { ServiceType.ProdGen, ServicesFolder + @"VBDCS_ProdGen_Service\NLog.config" },
            { ServiceType.StreamRawCapture, ServicesFolder + @"VBDCS_StreamRawCapture_Service\NLog.config" },
            { ServiceType.XcodeCap, ServicesFolder + @"VBDCS_XcodeCap_Service\NLog.config" },
            { ServiceType.XcodeRestream, ServicesFolder + @"VBDCS_XcodeRestream_Service\NLog.config" },
            { ServiceType.VirtualLogger, ServicesFolder + @"VBDCS_VirtualLogger\NLog.config" },
            { ServiceType.TelemetryService, ServicesFolder + @"VBDCS_Telemetry_Service\NLog.config" },
            { ServiceType.VBController, ServicesFolder + @"VBController\NLog.config" },
            { ServiceType.LoadbalancingService, ServicesFolder + @"VBDCS_Loadbalancing_Service\NLog.config" },
            { ServiceType.VideoEnhancement, ServicesFolder + @"VBDCS_VideoEnhancement_Service\NLog.config" },
            { ServiceType.Processor, ServicesFolder + @"VBDCS_Processor_Service\NLog.config" },
            { ServiceType.None, string.Empty }
        };
    }
}
