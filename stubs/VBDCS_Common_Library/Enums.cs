// Stand-in for the VBDCS common library, written from its callers in src/ (not the maker's source).
// ServiceType values equal MatrixController.Library.Enums.ServiceType: the Director configuration writes
// "ServiceType_n" as that number and ServiceRegisterInfo reads it back as this enum.
namespace VBDCS_Common_Library
{
    public enum ServiceType
    {
        Director = 0,           // Enums.ServiceType.Director
        DataAccess = 1,         // Enums.ServiceType.DB_Access
        ProductGeneration = 2,  // Enums.ServiceType.ProdGen
        RawCapture = 3,         // Enums.ServiceType.StreamRawCapture
        TranscodeCapture = 4,   // Enums.ServiceType.XcodeCap
        Restreamer = 5,         // Enums.ServiceType.XcodeRestream
        Telemetry = 7           // Enums.ServiceType.TelemetryService
    }

    public enum ServiceStatus
    {
        NOT_REGISTERED = 0
    }

    public enum ResourcesStatus
    {
        NOT_READY = 0
    }
}
