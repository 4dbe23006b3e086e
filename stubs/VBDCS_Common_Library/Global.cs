// Stand-in for the VBDCS common library, written from its callers in src/ (not the maker's source).
// Used by ServiceRegisterList: KLVStreamSources.KlvType.ToLower() is compared with OutboundKLVType.INBOUND_OUTBOUND,
// and configuration values "ServiceType_n" are compared with (int)ServiceType.Inbound.
namespace VBDCS
{
    public static class Global
    {
        public static class OutboundKLVType
        {
            // Compared with a lower-cased column value, so written in lower case.
            public const string INBOUND_OUTBOUND = "inbound_outbound";
        }

        public enum ServiceType
        {
            // An inbound telemetry service: the number the Director configuration writes for
            // MatrixController.Library.Enums.ServiceType.TelemetryService.
            Inbound = 7
        }
    }
}
