/*
 * Builds, from a flat string dictionary of operating parameters, the registration record of one
 * distributed service: its host, its resolved IP, its message-queue paths and the slice of
 * channels it should process. Child_Fetch reads keys suffixed with the service's index and picks
 * queue names by service type. For channel-carrying types it derives a start channel from static
 * per-type counters on ServiceRegisterList, incrementing them as it goes. Because those counters
 * are shared, the order in which services are fetched decides which channel range each one
 * receives. ToString dumps every non-null public property as name=value lines.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.Net;
using Csla;

namespace MatrixController.Library.VBDCS
{
    /// <summary>
    /// Read-only CSLA object whose properties are populated by Child_Fetch; the Serializable
    /// attribute lets it be copied across the data portal.
    /// </summary>
    [Serializable]
    public class ServiceRegisterInfo :  ReadOnlyBase<ServiceRegisterInfo>
    {
        public object ChannelInfo { get; set; }
        public string CommandQName { get; set; }
        public string ControlQName { get; set; }
        public string InfoRequestQName { get; set; }
        public string InfoUpdateQName { get; set; }
        public string MonitorStatusQName { get; set; }
        /// <summary>
        /// NumberOfChannelsTasked starts at 0 on every fetch; NumberOfChannelsToProcess is the
        /// per-service channel count read for the service's type, or 0 for types without channels.
        /// </summary>
        public int NumberOfChannelsTasked { get; set; }
        public int NumberOfChannelsToProcess { get; set; }
        /// <summary>
        /// ParamInfo1 receives the whole operating-parameter dictionary; ParamInfo2 and ParamInfo3
        /// receive extra queue paths for the DataAccess and Director types and stay null otherwise.
        /// </summary>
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
        /// <summary>
        /// Zero-based first channel of this service's slice, computed as the type counter times the
        /// channels per service.
        /// </summary>
        public int StartProcessingFromChannelNumbr { get; set; }
        /// <summary>
        /// Set only in the Telemetry branch; other types keep the default 0.
        /// </summary>
        public int StartProcessingInboundStream { get; set; }
        public int NumberOfInboundStreamToProcess { get; set; }



        /// <summary>
        /// Returns 0 when the key is absent or its value is empty; otherwise int.Parse throws
        /// FormatException for non-numeric text and OverflowException beyond the int range, so a
        /// bad setting aborts the fetch.
        /// </summary>
        public static int ReadNewParameterInt(Dictionary<string, string> dicParams, string key)
        {

            string temp = ReadNewParameter(dicParams, key);

            if (String.IsNullOrEmpty(temp)) return 0;

            return int.Parse(temp);
            
        }

        private static string ReadNewParameter(Dictionary<string, string> dicParams, string key)
        {
            // A missing key yields an empty string instead of an exception, which
            // ReadNewParameterInt turns into 0.
            if (dicParams.ContainsKey(key)) return dicParams[key];
            return String.Empty;
        }



        /// <summary>
        /// Fills this instance for the service at position index. The key prefixes are instance
        /// fields initialised at construction, so they are ready before this runs.
        /// channelsPerService and startFrom stay 0 for types that carry no channels.
        /// </summary>
        private void Child_Fetch(Dictionary<string, string> OperatingParams, int index)
        {




            int channelsPerService = 0;
            int startFrom = 0;

            // With index 3 the keys become ServiceUniqueSystemID_3, ServiceType_3 and
            // ServiceServerName_3.
            string serviceIdKey = string.Format("{0}{1}", PartialServiceUniqueSystemIDParamName, index);
            string typeKey = string.Format("{0}{1}", PartialServiceTypeParamName, index);
            string hostKey = string.Format("{0}{1}", PartialServiceServerNameParamName, index);

            string serverName = ReadNewParameter(OperatingParams, hostKey);

            ServiceID = ReadNewParameterInt(OperatingParams, serviceIdKey);
            ServiceType = ReadNewParameterInt(OperatingParams, typeKey);

            string serverIP = string.Empty;

            // Only the first resolved address is kept; if none is returned, serverIP stays empty
            // and the queue paths are built from an empty string.
            List<IPAddress> listAddress = App_Util.Network.GetIPAddressesByName(serverName);
            
            if (listAddress.Count > 0)
                serverIP = listAddress[0].ToString();

            // Each branch selects the queue names that service type uses; types that get a channel
            // slice also read their own per-service channel count.
            switch (ServiceType)
            {
                case (int)VBDCS_Common_Library.ServiceType.DataAccess:

                    CommandQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DB_ACCESS_COMMAND_IQ);
                    ControlQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DB_ACCESS_CONTROL_IQ);
                    InfoRequestQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DB_ACCESS_IR_IQ);
                    InfoUpdateQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DB_ACCESS_IU_IQ);
                    ParamInfo2 = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DB_ACCESS_TELEMETRY_DATA_Q);
                    break;

                case (int)VBDCS_Common_Library.ServiceType.Director:

                    CommandQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DIRECTOR_COMMAND_IQ);
                    ControlQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DIRECTOR_CONTROL_IQ);
                    MonitorStatusQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DIRECTOR_MS_IQ);
                    ParamInfo3 = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DIRECTOR_GUI_IQ);
                    ParamInfo2 = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.DIRECTOR_DBA_IQ);

                    break;

                case (int)VBDCS_Common_Library.ServiceType.ProductGeneration:

                    int numberChannelsPG = ReadNewParameterInt(OperatingParams, "NumberOfChannelsPerPGService");

                    // The counter is read before it is incremented, so with 8 channels per service
                    // the first service of this type starts at 0, the second at 8 and the third at
                    // 16. The counter is static and nothing here resets it.
                    startFrom = ServiceRegisterList.PGServiceCount * numberChannelsPG;
                    ServiceRegisterList.PGServiceCount++;

                    channelsPerService = numberChannelsPG;

                    CommandQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.PRODUCT_GENERATION_COMMAND_IQ);
                    ControlQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.PRODUCT_GENERATION_CONTROL_IQ);
                    break;

                case (int)VBDCS_Common_Library.ServiceType.RawCapture:

                    // Same counter pattern as ProductGeneration, with its own counter and
                    // channel-count key.
                    int numberChannelsRC = ReadNewParameterInt(OperatingParams, "NumberOfChannelsPerRawCaptureService");

                    startFrom = ServiceRegisterList.RawCaptureServiceCount * numberChannelsRC;
                    ServiceRegisterList.RawCaptureServiceCount++;

                    channelsPerService = numberChannelsRC;

                    CommandQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.STREAM_RAW_CAPTURE_COMMAND_IQ);
                    ControlQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.STREAM_RAW_CAPTURE_CONTROL_IQ);
                    break;

                case (int)VBDCS_Common_Library.ServiceType.TranscodeCapture:

                    int numberChannelsTC = ReadNewParameterInt(OperatingParams, "NumberOfChannelsPerTranscodeCaptureService");

                    startFrom = ServiceRegisterList.TranscodeCaptureServiceCount * numberChannelsTC;
                    ServiceRegisterList.TranscodeCaptureServiceCount++;

                    channelsPerService = numberChannelsTC;

                    CommandQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.STREAM_TRANSCODE_CAPTURE_COMMAND_IQ);
                    ControlQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.STREAM_TRANSCODE_CAPTURE_CONTROL_IQ);
                    break;
                case (int)VBDCS_Common_Library.ServiceType.Telemetry:

                    int numberChannelsTEL = ReadNewParameterInt(OperatingParams, "NumberOfChannelsPerTelemetryService");

                    startFrom = ServiceRegisterList.TelemetryServiceCount * numberChannelsTEL;
                    // Uses the same pre-increment counter: with 4 inbound streams per telemetry
                    // service, the second telemetry service (counter 1) starts at stream 4. Both
                    // starts must be computed before the increment below.
                    StartProcessingInboundStream = ServiceRegisterList.TelemetryServiceCount * ServiceRegisterList.NumberOfTelemetryPerInbound;
                    channelsPerService = numberChannelsTEL;

                   
                    ServiceRegisterList.TelemetryServiceCount++;
                    

                    CommandQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.TELEMETRY_PROCESSOR_COMMAND_IQ);
                    ControlQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.TELEMETRY_PROCESSOR_CONTROL_IQ);

                    break;

                case (int)VBDCS_Common_Library.ServiceType.Restreamer:
               

                    int numberChannelsRS = ReadNewParameterInt(OperatingParams, "NumberOfChannelsPerRestreamService");

                    startFrom = ServiceRegisterList.RestreamersServiceCount * numberChannelsRS;
                    ServiceRegisterList.RestreamersServiceCount++;

                    channelsPerService = numberChannelsRS;

                    CommandQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.STREAM_TRANSCODE_RESTREAM_COMMAND_IQ);
                    ControlQName = VBDCS_Common_Library.QManager.CreateQueuePathFromIP(serverIP, VBDCS_Common_Library.QNames.STREAM_TRANSCODE_RESTREAM_CONTROL_IQ);
                    break;
  
                // Other types get no queue names and no channel slice, but still receive the
                // common fields set after the switch.
                default:

                    break;
            }



            // Every fetched record starts unregistered and not ready, with no channels tasked yet.
            ServiceStatus = (int)VBDCS_Common_Library.ServiceStatus.NOT_REGISTERED;
            ResourcesStatus = (int)VBDCS_Common_Library.ResourcesStatus.NOT_READY;
            ServerName = serverName;
            ServerIP = serverIP;
            NumberOfChannelsToProcess = channelsPerService;
            StartProcessingFromChannelNumbr = startFrom;
            NumberOfChannelsTasked = 0;
            // Copied for every service type, not only Telemetry.
            NumberOfInboundStreamToProcess = ServiceRegisterList.NumberOfTelemetryPerInbound;



            // Stores a reference to the caller's dictionary, not a copy of its entries.
            ParamInfo1 = OperatingParams;

        }



        /// <summary>
        /// Lists each public property with a non-null value, including any inherited from
        /// ReadOnlyBase, as one name=value pair per line.
        /// </summary>
        public override string ToString()
        {


            var sb = new StringBuilder();


            foreach (var propInfo in this.GetType().GetProperties())
            {
                if (propInfo.GetValue(this, null) != null)
                {
                    string value = propInfo.GetValue(this, null).ToString();

                    string result = string.Empty;

                    try
                    {

                        // A value that parses as a double under the current culture is rounded to
                        // two decimals, so 3.14159 becomes 3.14 and 12 stays 12. Text that fails
                        // to parse, such as a server name, is written unchanged.
                        var number = double.Parse(value);

                        result = Math.Round(number, 2).ToString();

                    }
                    catch (Exception)
                    {
                        result = value;
                    }



                    sb.AppendLine(String.Format("{0}={1}", propInfo.Name, result));

                }
            }



            return sb.ToString();
        }

        /// <summary>
        /// Key prefixes to which Child_Fetch appends the service index.
        /// </summary>
        private string PartialServiceUniqueSystemIDParamName = "ServiceUniqueSystemID_";
        public string PartialServiceTypeParamName = "ServiceType_";
        private string PartialServiceServerNameParamName = "ServiceServerName_";
    }
}
