// Stand-in for the VBDCS common library, written from its callers in src/ (not the maker's source).
// Filled by Mapper.Map(LkEncodeProfileInfo, DCSChannelInfo), printed by ObjectParser through reflection.
using System;

namespace VBDCS_Common_Library
{
    [Serializable]
    public class DCSChannelInfo
    {
        public int WorkerChannelNumber { get; set; }
        public int ChannelNumber { get; set; }
        public string SourceIP_Port { get; set; }
        public string RestreamerIP_Port { get; set; }
        public DateTime RecordingStartDateTime { get; set; }
        public DateTime RecordingStopDateTime { get; set; }
        public string BaseISCI { get; set; }
        public string ArchiveLocation { get; set; }
        public string TelemetryOutIP { get; set; }
        public string TelemetryOutPort { get; set; }
        public string RestreamerBitrate { get; set; }
        public bool ChannelProcessingFlag { get; set; }
        public int ChannelProcessingState { get; set; }
        public bool TaskRawCapture { get; set; }
        public bool TaskCaptureTranscode { get; set; }
    }
}
