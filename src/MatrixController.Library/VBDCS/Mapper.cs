/*
 * Copies values between the shared library's service and channel types and this library's
 * registration and encode-profile types. Both Map overloads write into the destination passed in
 * and return that same object, so callers may use either the argument or the result.
 */
using MatrixController.Library.VBDCS;
using MatrixController.Library.Enums;
using VBDCS_Common_Library;
using System;
using System.Data.Entity;
using System.IO;
using System.Net.Sockets;
using System.Xml.Serialization;



namespace MatrixController.Library.VBDCS
{
    public class Mapper
    {
        /// <summary>
        /// Copies field by field with no conversion; source and destination must both be non-null.
        /// </summary>
        public static ServiceInfo Map(ServiceRegisterInfo source, ServiceInfo destination)
        {
            destination.ChannelInfo = source.ChannelInfo;
            destination.CommandQName = source.CommandQName;
            destination.ControlQName = source.ControlQName;
            destination.InfoRequestQName = source.InfoRequestQName;
            destination.InfoUpdateQName = source.InfoUpdateQName;
            destination.MonitorStatusQName = source.MonitorStatusQName;
            destination.NumberOfChannelsTasked = source.NumberOfChannelsTasked;
            destination.NumberOfChannelsToProcess = source.NumberOfChannelsToProcess;
            destination.ParamInfo1 = source.ParamInfo1;
            destination.ParamInfo2 = source.ParamInfo2;
            destination.ParamInfo3 = source.ParamInfo3;
            destination.ParamInfo4 = source.ParamInfo4;
            destination.ChannelInfo = source.ChannelInfo;
            destination.ResourcesStatus = source.ResourcesStatus;
            destination.ServerIP = source.ServerIP;
            destination.ServerName = source.ServerName;
            destination.ServiceID = source.ServiceID;
            destination.ServiceStatus = source.ServiceStatus;
            destination.ServiceType = source.ServiceType;
            destination.StartProcessingFromChannelNumbr = source.StartProcessingFromChannelNumbr;

            return destination;
        }

        public static DCSChannelInfo Map(LkEncodeProfileInfo source, DCSChannelInfo destination)
        {
            // Address and port are turned into strings and joined as address:port, so address A
            // and port 5000 give "A:5000".
            var telemetryOutIP  = source.MMSAddress.ToString();
            var telemetryOutPort  = source.MMSPort.ToString();
            var SourceChannel = Convert.ToInt32(source.Channel);
            // Channel is one-based in the profile but zero-based in the destination, so a profile
            // channel of 3 maps to ChannelNumber 2.
            SourceChannel--;  //Need to recude by one, due to TaskController use the zero base.    other places are using the one base.

            destination.WorkerChannelNumber = source.ID;
            destination.ChannelNumber = SourceChannel;
            destination.SourceIP_Port = source.AlternativeStreamURL;
            destination.RestreamerIP_Port = string.Format("{0}:{1}", telemetryOutIP, telemetryOutPort);
            // Convert.ToDateTime turns a null schedule value into DateTime.MinValue instead of
            // throwing.
            destination.RecordingStartDateTime = Convert.ToDateTime(source.ScheduledStartCR);
            destination.RecordingStopDateTime = Convert.ToDateTime(source.ScheduledEndCR);
            destination.BaseISCI = source.FileName;
            destination.ArchiveLocation = source.Path;
            // Telemetry output uses the profile's first data address and port, which are separate
            // from the MMS pair used for RestreamerIP_Port.
            destination.TelemetryOutIP = source.DataIP1;
            destination.TelemetryOutPort = source.DataPort1.ToString();
            destination.RestreamerBitrate = source.Setting5Val;
            // Each mapped channel starts unprocessed, in state 0, with both the raw-capture and
            // capture-transcode tasks switched on.
            destination.ChannelProcessingFlag = false;
            destination.ChannelProcessingState = 0;

            destination.TaskRawCapture = true;
            destination.TaskCaptureTranscode = true;


            return destination;
        }

    }
}
