// Stand-in for the VBDCS common library, written from its callers in src/ (not the maker's source).
// ServiceRegisterInfo builds each service's queue paths as QManager.CreateQueuePathFromIP(serverIP, QNames.X).
namespace VBDCS_Common_Library
{
    public static class QManager
    {
        // Direct-TCP private queue path, built like MSMQManager.CreateQueueByIP:
        // FormatName:Direct=TCP:<ip>\Private$\<queueName>
        public static string CreateQueuePathFromIP(string ip, string queueName)
        {
            return string.Format(@"{0}\Private$\{1}", @"FormatName:Direct=TCP:" + ip, queueName);
        }
    }

    // Private queue names (the part after "Private$\").
    public static class QNames
    {
        public const string DB_ACCESS_COMMAND_IQ = "db_access_command_iq";
        public const string DB_ACCESS_CONTROL_IQ = "db_access_control_iq";
        public const string DB_ACCESS_IR_IQ = "db_access_ir_iq";
        public const string DB_ACCESS_IU_IQ = "db_access_iu_iq";
        public const string DB_ACCESS_TELEMETRY_DATA_Q = "db_access_telemetry_data_q";

        public const string DIRECTOR_COMMAND_IQ = "director_command_iq";
        public const string DIRECTOR_CONTROL_IQ = "director_control_iq";
        public const string DIRECTOR_MS_IQ = "director_ms_iq";
        public const string DIRECTOR_GUI_IQ = "director_gui_iq";
        public const string DIRECTOR_DBA_IQ = "director_dba_iq";

        public const string PRODUCT_GENERATION_COMMAND_IQ = "product_generation_command_iq";
        public const string PRODUCT_GENERATION_CONTROL_IQ = "product_generation_control_iq";

        public const string STREAM_RAW_CAPTURE_COMMAND_IQ = "stream_raw_capture_command_iq";
        public const string STREAM_RAW_CAPTURE_CONTROL_IQ = "stream_raw_capture_control_iq";

        public const string STREAM_TRANSCODE_CAPTURE_COMMAND_IQ = "stream_transcode_capture_command_iq";
        public const string STREAM_TRANSCODE_CAPTURE_CONTROL_IQ = "stream_transcode_capture_control_iq";

        public const string TELEMETRY_PROCESSOR_COMMAND_IQ = "telemetry_processor_command_iq";
        public const string TELEMETRY_PROCESSOR_CONTROL_IQ = "telemetry_processor_control_iq";

        public const string STREAM_TRANSCODE_RESTREAM_COMMAND_IQ = "stream_transcode_restream_command_iq";
        public const string STREAM_TRANSCODE_RESTREAM_CONTROL_IQ = "stream_transcode_restream_control_iq";
    }
}
