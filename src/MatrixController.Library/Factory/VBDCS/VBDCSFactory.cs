/*
 * Static entry points that read a configuration dictionary for a service type from the local
 * server. They pass it to data-access classes for service registrations, encode profiles and
 * channels, stream logs, telemetry search edits, scrubbing images and web roots. Most methods call
 * GetConfiguration first and return null or false, or do nothing, when the local server is not
 * available. GetAllConfiguration and GetVirtualLoggerClient call ConfigurationCommand directly.
 * GetDBSchemaWithoutConfig checks the license key first and throws when it is invalid. No fields
 * are kept, and each method calls Server.GetLocalServer itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;
using MatrixController.DataAccess;
using MatrixController.Library.BRALANIX;
using MatrixController.Library.Enums;
using MatrixController.Library.Schema;
using MatrixController.Library.Servers;
using MatrixController.Library.VBDCS.Schema;
using MatrixController.Library.VBMaster;
using NLog;
using VBDCS_Common_Library;
using ServiceType = MatrixController.Library.Enums.ServiceType;

namespace MatrixController.Library.VBDCS
{
    public class VBDCSFactory
    {
        /// <summary>
        /// The body is empty, so calling this has no effect.
        /// </summary>
        public static void RegisterCollaborationSupportApplication()
        {
        }

        /// <summary>
        /// Loads every registration for the configuration and keeps the one whose type and server
        /// name match the local server. SingleOrDefault returns null when nothing matches and
        /// throws InvalidOperationException when two or more rows match.
        /// </summary>
        public static ServiceRegisterInfo GetServiceInfoOneByServiceType(ServiceType serviceType)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration == null)
                return null;
            ServiceRegisterList serviceInfoList = ServiceRegisterList.GetServiceRegisterListAll(configuration);
            Server localServer = Server.GetLocalServer();
            if (localServer.IsServerAvailable)
            {
                return serviceInfoList.Where(i => i.ServiceType == (int)serviceType && i.ServerName == localServer.ServerName).SingleOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Copies each registration onto a new ServiceInfo through Mapper.Map. It returns an empty
        /// list when there are no registrations, but null when the configuration is unavailable.
        /// </summary>
        public static List<ServiceInfo> GetServiceRegisterListAll(ServiceType serviceType)
        {
            List<ServiceInfo> serviceList = new List<ServiceInfo>();
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                foreach (var info in ServiceRegisterList.GetServiceRegisterListAll(configuration))
                {
                    serviceList.Add(Mapper.Map(info, new ServiceInfo()));
                }
                return serviceList;
            }
            return null;
        }

        /// <summary>
        /// Checks the local server before loading, then applies the same type and server-name
        /// filter as GetServiceInfoOneByServiceType to the mapped ServiceInfo objects. More than
        /// one match throws.
        /// </summary>
        public static ServiceInfo GetServiceRegisterOneByServiceType(ServiceType serviceType)
        {
            Server localServer = Server.GetLocalServer();
            if (localServer.IsServerAvailable)
            {
                List<ServiceInfo> serviceInfoList = GetServiceRegisterListAll(serviceType);
                return serviceInfoList.Where(i => i.ServiceType == (int)serviceType && i.ServerName == localServer.ServerName).SingleOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Matches on the mapped ChannelNumber. It returns null when the channel list is
        /// unavailable or no channel matches, and throws if two channels share the number.
        /// </summary>
        public static DCSChannelInfo GetOneChannelInfoByChannelNumber(ServiceType serviceType, int channelNumber)
        {
            var channelList = GetChannelInfo(serviceType);
            if (channelList != null)
                return channelList.Where(i => i.ChannelNumber == channelNumber).SingleOrDefault();
            return null;
        }

        /// <summary>
        /// Each encode profile becomes one DCSChannelInfo. An empty profile list gives an empty
        /// list, and a missing configuration gives null.
        /// </summary>
        public static List<DCSChannelInfo> GetChannelInfo(ServiceType serviceType)
        {
            List<DCSChannelInfo> channelList = new List<DCSChannelInfo>();
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                LkEncodeProfileList lkEncodeProfileList = LkEncodeProfileList.GetLkEncodeProfileListAll(configuration);
                foreach (LkEncodeProfileInfo lkEncoder in lkEncodeProfileList)
                {
                    channelList.Add(Mapper.Map(lkEncoder, new DCSChannelInfo()));
                }
                return channelList;
            }
            return null;
        }

        /// <summary>
        /// Passes encodeprofileID through unchanged to load the audio settings for that profile.
        /// </summary>
        public static List<EncodeProfileAudio> GetEncodeProfileAudioBase(ServiceType serviceType, int encodeprofileID)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                return EncodeProfileAudio.GetEncodeProfileAudioBase(configuration, encodeprofileID);
            return null;
        }

        /// <summary>
        /// Same pattern as the audio lookup, returning the KLV entries for the given encode
        /// profile.
        /// </summary>
        public static List<EncodeProfileKLV> GetEncodeProfileKLV(ServiceType serviceType, int encodeprofileID)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                return EncodeProfileKLV.GetEncodeProfileKLV(configuration, encodeprofileID);
            return null;
        }

        /// <summary>
        /// Filters on the raw profile's Channel property rather than the mapped ChannelNumber. The
        /// result is null when no profile matches, and an exception is thrown when several do.
        /// </summary>
        public static LkEncodeProfileInfo GetEncodeProfileListByChannelNumber(ServiceType serviceType, int channelNumber)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration == null)
                return null;
            LkEncodeProfileList lkEncodeProfileList = LkEncodeProfileList.GetLkEncodeProfileListAll(configuration);
            return lkEncodeProfileList.Where(i => i.Channel == channelNumber).SingleOrDefault();
        }

        public static LkEncodeProfileList GetEncodeProfileList(ServiceType serviceType)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                return LkEncodeProfileList.GetLkEncodeProfileListAll(configuration);

            return null;
        }

        /// <summary>
        /// Returns the path text built by WebRootCommand from the configuration.
        /// </summary>
        public static string GetProductionFolderPath(ServiceType serviceType)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                return WebRootCommand.ProductionFolderFormatCommand(configuration);

            return null;
        }

        /// <summary>
        /// webFormatProperty is passed unchanged and selects which web root WebRootCommand returns.
        /// </summary>
        public static WebRootCommand GetWebRootCommand(ServiceType serviceType, string webFormatProperty)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                return WebRootCommand.GetWebRootByFormat(configuration, webFormatProperty);

            return null;
        }

        /// <summary>
        /// When the configuration is unavailable, this and CloseEncodeProfileStatus return
        /// silently, so the caller cannot tell a skipped call from one that ran.
        /// </summary>
        public static void ConnectEncodeProfileStatus(ServiceType serviceType)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                EncodeProfileStatusCommand.ConnectChannelStatus(configuration);
        }

        public static void CloseEncodeProfileStatus(ServiceType serviceType)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                EncodeProfileStatusCommand.CloseChannelStatus(configuration);
        }

        /// <summary>
        /// The int-to-bool dictionary is handed to SetStreamingStatusCommand as is; no keys are
        /// checked here.
        /// </summary>
        public static void SetStreamingEncodeProfileStatus(ServiceType serviceType, Dictionary<int, bool> streamingStatus)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                EncodeProfileStatusCommand.SetStreamingStatusCommand(configuration, streamingStatus);
        }

        public static void SetImageEncodeProfileStatus(ServiceType serviceType, Dictionary<int, bool> imageStatus)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                EncodeProfileStatusCommand.SetImageStatusCommand(configuration, imageStatus);
        }

        /// <summary>
        /// Unlike GetConfiguration, this skips the availability check and passes the local server
        /// straight to ConfigurationCommand.
        /// </summary>
        public static Dictionary<string, string> GetAllConfiguration(ServiceType serviceType)
        {
            return ConfigurationCommand.GetConfigurationsCommand(Server.GetLocalServer(), serviceType);
        }

        /// <summary>
        /// Creates a new record, attaches the given object, saves it, and returns the
        /// StreamLogRawProperty read from the record after Save.
        /// </summary>
        public static StreamLogRawObject InsertStreamLogRaw(ServiceType serviceType, StreamLogRawObject streamLogRaw)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                var streamLogRawBase = StreamLogRawBase.CreateNewStreamLogRawBase(configuration);
                streamLogRawBase.StreamLogRawProperty = streamLogRaw;
                streamLogRawBase.Save();
                return streamLogRawBase.StreamLogRawProperty;
            }
            return null;
        }

        /// <summary>
        /// processStatus is passed through as the filter value.
        /// </summary>
        public static List<StreamLogRawObject> GetAllStreamLogRawByProcessStatus(ServiceType serviceType, int processStatus)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                return StreamLogRawBase.GetListStreamLogRawBaseByProcessStatus(configuration, processStatus);
            }
            return null;
        }

        /// <summary>
        /// Loads the record by ID and returns its wrapped object.
        /// </summary>
        public static StreamLogRawObject GetOneStreamLogRaw(ServiceType serviceType, int streamLogRawID)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                var streamLogRawBase = StreamLogRawBase.GetOneStreamLogRawBase(configuration, streamLogRawID);
                return streamLogRawBase.StreamLogRawProperty;
            }
            return null;
        }

        /// <summary>
        /// Returns the list fetched by TelemetryStreamSearchEditList. It holds at most one edit:
        /// empty while any edit is marked Processing, otherwise the first waiting edit by
        /// EDLPosition.
        /// </summary>
        public static TelemetryStreamSearchEditList GetTelemetryStreamSearchEditByOne(ServiceType serviceType)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                return TelemetryStreamSearchEditList.GetTelemetryStreamSearchEditByOne(configuration);
            return null;
        }

        /// <summary>
        /// Loads the edit by id, overwrites only its Process value with status, and saves it.
        /// Nothing happens when the configuration is unavailable.
        /// </summary>
        public static void UpdateTelemetryStreamSearchEditStatus(ServiceType serviceType, long id, TelemetryStreamSearchEditBase.Enum status)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                var telemetryStreamSearchEditBase = TelemetryStreamSearchEditBase.GetOneTelemetryStreamSearchEditBase(configuration, id);
                telemetryStreamSearchEditBase.Process = status;
                telemetryStreamSearchEditBase.Save();
            }
        }

        /// <summary>
        /// Only the PROCESSED value is copied from the argument; its other fields are ignored. The
        /// result is whatever Save returns.
        /// </summary>
        public static bool UpdateStreamLogRaw(ServiceType serviceType, StreamLogRawObject streamLogRawObject)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                var streamLogRawBase = StreamLogRawBase.GetOneStreamLogRawBase(configuration, streamLogRawObject.StreamLogRawID);
                streamLogRawBase.StreamLogRawProperty.PROCESSED = streamLogRawObject.PROCESSED;
                return streamLogRawBase.Save();
            }
            return false;
        }

        /// <summary>
        /// Looks the profile up by the argument's Channel and copies only StreamStatus before
        /// saving.
        /// </summary>
        public static bool UpdateStreamStatus(ServiceType serviceType, EncodeProfileObject encodeProfile)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                var encodeProfileBase = EncodeProfileBase.GetOneEncodeProfileBase(configuration, encodeProfile.Channel);
                encodeProfileBase.EncodeProfileObjectProperty.StreamStatus = encodeProfile.StreamStatus;
                return encodeProfileBase.Save();
            }
            return false;
        }

        public static EncodeProfileObject GetOneEncodeProfileBase(ServiceType serviceType, int channel)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                var encodeProfileBase = EncodeProfileBase.GetOneEncodeProfileBase(configuration, channel);
                return encodeProfileBase.EncodeProfileObjectProperty;
            }
            return null;
        }

        /// <summary>
        /// Returns the data-access object itself rather than a wrapped property.
        /// </summary>
        public static CameraStreamSourceBase GetCameraStreamSourceBaseBase(ServiceType serviceType, int sourceId)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
            {
                return CameraStreamSourceBase.GetCameraStreamSourceBaseBase(configuration, sourceId);
            }
            return null;
        }


        /// <summary>
        /// Repeats the GetConfiguration steps inline: it checks availability, reads the
        /// configuration, then looks up the client by requestId.
        /// </summary>
        public static VirtualLoggerClientInfo GetVirtualLoggerClient(ServiceType serviceType, int requestId)
        {
            var localServer = Server.GetLocalServer();
            if (localServer.IsServerAvailable)
            {
                var configuration = ConfigurationCommand.GetConfigurationsCommand(localServer, serviceType);
                return VirtualLoggerClientList.GetOneVirtualLoggerClient(configuration, requestId);
            }
            return null;
        }

        /// <summary>
        /// The license check runs before any server lookup. An invalid key throws ArgumentException
        /// carrying the validation message, while a valid key with no available local server
        /// returns null.
        /// </summary>
        public static VBMaster.DBSchema GetDBSchemaWithoutConfig(ServiceType serviceType)
        {
            var productValidation = Global.LicenseKeyValidity();
            if (productValidation.Valid == true)
            {
                var localServer = Server.GetLocalServer();
                if (localServer.IsServerAvailable)
                    return ConfigurationCommand.GetDBSchema(localServer, serviceType);
                else
                    return null;
            }
            else
            {
                throw new ArgumentException(productValidation.ErrorMessage);
            }
        }

        /// <summary>
        /// Uses the schema's connection string instead of the configuration dictionary, and lets
        /// the license exception from GetDBSchemaWithoutConfig propagate.
        /// </summary>
        public static LkEncodeProfileList GetChannelInfoWithoutConfig(ServiceType serviceType)
        {
            var dbSchema = GetDBSchemaWithoutConfig(serviceType);
            if (dbSchema != null)
                return Library.VBDCS.LkEncodeProfileList.GetLkEncodeProfileListAll(dbSchema.GetConnectionString());
            return null;
        }

        /// <summary>
        /// Records imagePath against encodeProfileId through ImageGenerationCommand.
        /// </summary>
        public static void InsertScrubbingImage(ServiceType serviceType, int encodeProfileId, string imagePath)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                ImageGenerationCommand.InsertCommand(configuration, encodeProfileId, imagePath);
        }

        /// <summary>
        /// Removes the image records for encodeProfileId.
        /// </summary>
        public static void RemoveImagesDatabaseRecord(ServiceType serviceType, int encodeProfileId)
        {
            var configuration = GetConfiguration(serviceType);
            if (configuration != null)
                ImageGenerationCommand.RemoveCommand(configuration, encodeProfileId);
        }

        /// <summary>
        /// Central helper for the methods above, which treat its null result, meaning the local
        /// server is unavailable, as the signal to skip their work.
        /// </summary>
        public static Dictionary<string, string> GetConfiguration(ServiceType serviceType)
        {
            var localServer = Server.GetLocalServer();
            if (localServer.IsServerAvailable)
                return ConfigurationCommand.GetConfigurationsCommand(localServer, serviceType);
            else
                return null;
        }

        /// <summary>
        /// Unlike GetConfiguration, this writes a trace message before returning null for an
        /// unavailable server.
        /// </summary>
        public static Server GetLocalServer()
        {
            var localServer = Server.GetLocalServer();
            if (localServer.IsServerAvailable)
                return localServer;
            else
            {
                VBDCSLogger.TRACE("Server not found on this Machine");
                return null;
            }
        }
    }
}
