// Stand-in for the VBDCS common library, written from its callers in src/ (not the maker's source).
// Filled by Mapper.Map(ServiceRegisterInfo, ServiceInfo), printed by ObjectParser through reflection.
using System;

namespace VBDCS_Common_Library
{
    [Serializable]
    public class ServiceInfo
    {
        public object ChannelInfo { get; set; }
        public string CommandQName { get; set; }
        public string ControlQName { get; set; }
        public string InfoRequestQName { get; set; }
        public string InfoUpdateQName { get; set; }
        public string MonitorStatusQName { get; set; }
        public int NumberOfChannelsTasked { get; set; }
        public int NumberOfChannelsToProcess { get; set; }
        public object ParamInfo1 { get; set; }
        public object ParamInfo2 { get; set; }
        public object ParamInfo3 { get; set; }
        public object ParamInfo4 { get; set; }
        public int ResourcesStatus { get; set; }
        public string ServerIP { get; set; }
        public string ServerName { get; set; }
        public int ServiceID { get; set; }
        public int ServiceStatus { get; set; }
        public int ServiceType { get; set; }
        public int StartProcessingFromChannelNumbr { get; set; }
    }
}
