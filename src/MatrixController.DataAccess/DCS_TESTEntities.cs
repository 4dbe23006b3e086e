// Entity Framework 4 object context and POCO entities of the VideoBank master database (model DCS_TEST).
using System;
using System.Collections.Generic;
using System.Data.Objects;

namespace MatrixController.DataAccess
{
    public partial class DCS_TESTEntities : ObjectContext
    {
        /// <summary>
        /// Passes the connection string straight to ObjectContext with "DCS_TESTEntities" as the
        /// default container name. The model metadata named in that string must therefore define a
        /// container with exactly that name, and every entity set string in this class is looked up
        /// inside it.
        /// </summary>
        public DCS_TESTEntities(string connectionString)
            : base(connectionString, "DCS_TESTEntities")
        {
            // With lazy loading on, the first read of a virtual navigation property, such as
            // EncodeProfile_Audio.AudioStreamSource or VirtualLoggerClient.EncodeProfile, runs a
            // query. That read needs this context to still be open. With lazy loading off, those
            // properties stay null or empty until they are loaded explicitly or through Include.
            ContextOptions.LazyLoadingEnabled = true;
        }

        #region Entity sets

        /// <summary>
        /// Each entity set property builds its ObjectSet on first read and keeps it in the backing
        /// field below it, so later reads get the same instance. The string passed to
        /// CreateObjectSet must equal the entity set name in the model; a mismatch shows up only as
        /// an exception on that first read.
        /// </summary>
        public ObjectSet<CameraStreamSource> CameraStreamSources
        {
            get { return _CameraStreamSources ?? (_CameraStreamSources = CreateObjectSet<CameraStreamSource>("CameraStreamSources")); }
        }
        private ObjectSet<CameraStreamSource> _CameraStreamSources;

        public ObjectSet<EncodeProfile> EncodeProfiles
        {
            get { return _EncodeProfiles ?? (_EncodeProfiles = CreateObjectSet<EncodeProfile>("EncodeProfiles")); }
        }
        private ObjectSet<EncodeProfile> _EncodeProfiles;

        /// <summary>
        /// The set is named EncodeProfileStatus while its element type drops the final letter as
        /// EncodeProfileStatu. Both names are matched against the model, the set string to the
        /// entity set and the class name to the entity type, so neither can be renamed on its own.
        /// </summary>
        public ObjectSet<EncodeProfileStatu> EncodeProfileStatus
        {
            get { return _EncodeProfileStatus ?? (_EncodeProfileStatus = CreateObjectSet<EncodeProfileStatu>("EncodeProfileStatus")); }
        }
        private ObjectSet<EncodeProfileStatu> _EncodeProfileStatus;

        public ObjectSet<EncodeProfile_KLV> EncodeProfileKLVs
        {
            get { return _EncodeProfileKLVs ?? (_EncodeProfileKLVs = CreateObjectSet<EncodeProfile_KLV>("EncodeProfileKLVs")); }
        }
        private ObjectSet<EncodeProfile_KLV> _EncodeProfileKLVs;

        public ObjectSet<FORMAT> FORMATs
        {
            get { return _FORMATs ?? (_FORMATs = CreateObjectSet<FORMAT>("FORMATs")); }
        }
        private ObjectSet<FORMAT> _FORMATs;

        public ObjectSet<ImageGeneration> ImageGenerations
        {
            get { return _ImageGenerations ?? (_ImageGenerations = CreateObjectSet<ImageGeneration>("ImageGenerations")); }
        }
        private ObjectSet<ImageGeneration> _ImageGenerations;

        public ObjectSet<EncodeProfile_Audio> EncodeProfileAudios
        {
            get { return _EncodeProfileAudios ?? (_EncodeProfileAudios = CreateObjectSet<EncodeProfile_Audio>("EncodeProfileAudios")); }
        }
        private ObjectSet<EncodeProfile_Audio> _EncodeProfileAudios;

        public ObjectSet<AudioStreamSource> AudioStreamSources
        {
            get { return _AudioStreamSources ?? (_AudioStreamSources = CreateObjectSet<AudioStreamSource>("AudioStreamSources")); }
        }
        private ObjectSet<AudioStreamSource> _AudioStreamSources;

        public ObjectSet<KLVStreamSource> KLVStreamSources
        {
            get { return _KLVStreamSources ?? (_KLVStreamSources = CreateObjectSet<KLVStreamSource>("KLVStreamSources")); }
        }
        private ObjectSet<KLVStreamSource> _KLVStreamSources;

        public ObjectSet<MAINBANK> MAINBANKs
        {
            get { return _MAINBANKs ?? (_MAINBANKs = CreateObjectSet<MAINBANK>("MAINBANKs")); }
        }
        private ObjectSet<MAINBANK> _MAINBANKs;

        public ObjectSet<ProcessingProduct> ProcessingProducts
        {
            get { return _ProcessingProducts ?? (_ProcessingProducts = CreateObjectSet<ProcessingProduct>("ProcessingProducts")); }
        }
        private ObjectSet<ProcessingProduct> _ProcessingProducts;

        public ObjectSet<ProcessingProductsAudit> ProcessingProductsAudits
        {
            get { return _ProcessingProductsAudits ?? (_ProcessingProductsAudits = CreateObjectSet<ProcessingProductsAudit>("ProcessingProductsAudits")); }
        }
        private ObjectSet<ProcessingProductsAudit> _ProcessingProductsAudits;

        public ObjectSet<StreamLogRaw> StreamLogRaws
        {
            get { return _StreamLogRaws ?? (_StreamLogRaws = CreateObjectSet<StreamLogRaw>("StreamLogRaws")); }
        }
        private ObjectSet<StreamLogRaw> _StreamLogRaws;

        public ObjectSet<SystemServiceSetting> SystemServiceSettings
        {
            get { return _SystemServiceSettings ?? (_SystemServiceSettings = CreateObjectSet<SystemServiceSetting>("SystemServiceSettings")); }
        }
        private ObjectSet<SystemServiceSetting> _SystemServiceSettings;

        public ObjectSet<TelemetryStreamSearch_Edits> TelemetryStreamSearch_Edits
        {
            get { return _TelemetryStreamSearch_Edits ?? (_TelemetryStreamSearch_Edits = CreateObjectSet<TelemetryStreamSearch_Edits>("TelemetryStreamSearch_Edits")); }
        }
        private ObjectSet<TelemetryStreamSearch_Edits> _TelemetryStreamSearch_Edits;

        public ObjectSet<VirtualLoggerClient> VirtualLoggerClients
        {
            get { return _VirtualLoggerClients ?? (_VirtualLoggerClients = CreateObjectSet<VirtualLoggerClient>("VirtualLoggerClients")); }
        }
        private ObjectSet<VirtualLoggerClient> _VirtualLoggerClients;

        public ObjectSet<RestreamerProfile> RestreamerProfiles
        {
            get { return _RestreamerProfiles ?? (_RestreamerProfiles = CreateObjectSet<RestreamerProfile>("RestreamerProfiles")); }
        }
        private ObjectSet<RestreamerProfile> _RestreamerProfiles;

        public ObjectSet<WebRoot> WebRoots
        {
            get { return _WebRoots ?? (_WebRoots = CreateObjectSet<WebRoot>("WebRoots")); }
        }
        private ObjectSet<WebRoot> _WebRoots;

        public ObjectSet<WebVideoSetting> WebVideoSettings
        {
            get { return _WebVideoSettings ?? (_WebVideoSettings = CreateObjectSet<WebVideoSetting>("WebVideoSettings")); }
        }
        private ObjectSet<WebVideoSetting> _WebVideoSettings;

        #endregion

        #region AddTo methods

        /// <summary>
        /// AddObject only attaches the entity to this context in the Added state under the named
        /// set. Nothing is written until SaveChanges is called on the same context, and entity sets
        /// without a helper here take new rows through their ObjectSet's AddObject.
        /// </summary>
        public void AddToCameraStreamSources(CameraStreamSource cameraStreamSource)
        {
            AddObject("CameraStreamSources", cameraStreamSource);
        }

        /// <summary>
        /// Uses the set string EncodeProfileStatus, the same one the EncodeProfileStatus property
        /// uses, so a status row staged here is in the set that property's queries read after
        /// saving.
        /// </summary>
        public void AddToEncodeProfileStatus(EncodeProfileStatu encodeProfileStatu)
        {
            AddObject("EncodeProfileStatus", encodeProfileStatu);
        }

        public void AddToStreamLogRaws(StreamLogRaw streamLogRaw)
        {
            AddObject("StreamLogRaws", streamLogRaw);
        }

        public void AddToSystemServiceSettings(SystemServiceSetting systemServiceSetting)
        {
            AddObject("SystemServiceSettings", systemServiceSetting);
        }

        #endregion

        #region Function imports

        /// <summary>
        /// Calls the stored procedure through its function import. The returned ObjectResult
        /// streams rows from an open reader while it is enumerated and can be enumerated only once,
        /// so a caller that needs the rows twice copies them first, for example with ToList. Each
        /// null argument is still sent, as a typed parameter without a value, through Parameter.
        /// </summary>
        public ObjectResult<up_Geo_TF_Simple_Result> up_Geo_TF_Simple(DateTime? startDate, DateTime? endDate, int? minLon, int? minLat, int? maxLon, int? maxLat)
        {
            return ExecuteFunction<up_Geo_TF_Simple_Result>("up_Geo_TF_Simple", Parameter("startDate", startDate, typeof(DateTime)), Parameter("endDate", endDate, typeof(DateTime)), Parameter("minLon", minLon, typeof(int)), Parameter("minLat", minLat, typeof(int)), Parameter("maxLon", maxLon, typeof(int)), Parameter("maxLat", maxLat, typeof(int)));
        }

        /// <summary>
        /// The non-generic ExecuteFunction returns the count the provider reports for the command,
        /// that is, the rows affected, and not any value the procedure selects. If the procedure
        /// suppresses row counts, this number can be -1, so callers cannot read it as success or
        /// failure.
        /// </summary>
        public int MC_spMissionPurge(string product_Name, int? processNum)
        {
            return ExecuteFunction("MC_spMissionPurge", Parameter("product_Name", product_Name, typeof(string)), Parameter("processNum", processNum, typeof(int)));
        }

        public int MC_spTargetFolderPurge(string product_Name, int? processNum)
        {
            return ExecuteFunction("MC_spTargetFolderPurge", Parameter("product_Name", product_Name, typeof(string)), Parameter("processNum", processNum, typeof(int)));
        }

        /// <summary>
        /// Sixteen arguments are passed by name, and each name and CLR type here must match the
        /// function import's declared parameters. The string and decimal arguments are separate,
        /// for example sa and saDecimal, and either may be null on its own.
        /// </summary>
        public int AddTelemetryStreamSensor(int? kLVStreamSourceID, DateTime? crDate, string timeCode, string mn, string sa, string so, string ta, string to, string sl, string ai, string ih, decimal? saDecimal, decimal? soDecimal, decimal? taDecimal, decimal? toDecimal, string rawData)
        {
            return ExecuteFunction("AddTelemetryStreamSensor", Parameter("kLVStreamSourceID", kLVStreamSourceID, typeof(int)), Parameter("crDate", crDate, typeof(DateTime)), Parameter("timeCode", timeCode, typeof(string)), Parameter("mn", mn, typeof(string)), Parameter("sa", sa, typeof(string)), Parameter("so", so, typeof(string)), Parameter("ta", ta, typeof(string)), Parameter("to", to, typeof(string)), Parameter("sl", sl, typeof(string)), Parameter("ai", ai, typeof(string)), Parameter("ih", ih, typeof(string)), Parameter("saDecimal", saDecimal, typeof(decimal)), Parameter("soDecimal", soDecimal, typeof(decimal)), Parameter("taDecimal", taDecimal, typeof(decimal)), Parameter("toDecimal", toDecimal, typeof(decimal)), Parameter("rawData", rawData, typeof(string)));
        }

        /// <summary>
        /// The parameter order differs from AddTelemetryStreamSensor (to before ta, so before sa),
        /// so a positional call must follow this signature, while the procedure receives every
        /// value by name. Like that method, it returns the provider's affected-row count.
        /// </summary>
        public int AddTelemetryStreamKLV(string baseISCI, string to, string ta, string so, string sa, string sl, string sr, string se, string ih, string vT, decimal? saDecimal, decimal? soDecimal, decimal? taDecimal, decimal? toDecimal)
        {
            return ExecuteFunction("AddTelemetryStreamKLV", Parameter("baseISCI", baseISCI, typeof(string)), Parameter("to", to, typeof(string)), Parameter("ta", ta, typeof(string)), Parameter("so", so, typeof(string)), Parameter("sa", sa, typeof(string)), Parameter("sl", sl, typeof(string)), Parameter("sr", sr, typeof(string)), Parameter("se", se, typeof(string)), Parameter("ih", ih, typeof(string)), Parameter("vT", vT, typeof(string)), Parameter("saDecimal", saDecimal, typeof(decimal)), Parameter("soDecimal", soDecimal, typeof(decimal)), Parameter("taDecimal", taDecimal, typeof(decimal)), Parameter("toDecimal", toDecimal, typeof(decimal)));
        }

        /// <summary>
        /// The result rows are complex-type objects, not entities. They are not tracked by the
        /// context, and reading them leaves the context's state unchanged.
        /// </summary>
        public ObjectResult<SensorData_DemoData_Result> SensorData_DemoData(int? kLVStreamSourceID)
        {
            return ExecuteFunction<SensorData_DemoData_Result>("SensorData_DemoData", Parameter("kLVStreamSourceID", kLVStreamSourceID, typeof(int)));
        }

        /// <summary>
        /// ObjectParameter(name, value) takes its type from the value, which a null cannot supply,
        /// so a null goes through the (name, type) constructor instead. That gives a parameter of
        /// the declared type whose Value stays null and reaches the procedure as NULL. A nullable
        /// argument without a value boxes to null: Parameter("minLon", (int?)null, typeof(int))
        /// yields an int parameter with no value, while Parameter("minLon", 5, typeof(int)) yields
        /// one holding 5, and the type argument goes unused.
        /// </summary>
        private static ObjectParameter Parameter(string name, object value, Type type)
        {
            return value != null ? new ObjectParameter(name, value) : new ObjectParameter(name, type);
        }

        #endregion
    }

    public partial class CameraStreamSource
    {
        /// <summary>
        /// Every mapped property of these POCO classes is virtual, which lets the context create
        /// change-tracking and lazy-loading proxies for them. A mapped property that is not virtual
        /// makes the context fall back to plain instances of that type without those features.
        /// </summary>
        public virtual int SourceId { get; set; }
        public virtual string StreamSource { get; set; }
        public virtual string StreamAddress { get; set; }
        /// <summary>
        /// Active is an int? rather than a bool, so a filter on it compares against a number and
        /// has to decide what to do with rows where it is null.
        /// </summary>
        public virtual int? Active { get; set; }
    }

    public partial class EncodeProfile
    {
        public virtual int ID { get; set; }
        public virtual int? Channel { get; set; }
        public virtual string FileName { get; set; }
        public virtual string Path { get; set; }
        public virtual string AlternativeStreamURL { get; set; }
        public virtual string DataIP1 { get; set; }
        /// <summary>
        /// DataPort1 and MMSPort are nullable ints, while AudioStreamSource and KLVStreamSource
        /// keep their ports as strings. A port value therefore moves between these types only by
        /// parsing or formatting.
        /// </summary>
        public virtual int? DataPort1 { get; set; }
        public virtual bool? EnableExternalRequest { get; set; }
        public virtual string MMSAddress { get; set; }
        public virtual int? MMSPort { get; set; }
        public virtual bool? Production { get; set; }
        public virtual string ScheduledStartCR { get; set; }
        public virtual string ScheduledEndCR { get; set; }
        public virtual string Setting1Val { get; set; }
        public virtual string Setting5Val { get; set; }
        public virtual string Setting8Val { get; set; }
        public virtual string Setting10Val { get; set; }
        public virtual string StreamStatus { get; set; }
    }

    public partial class EncodeProfileStatu
    {
        public virtual int EncodeProfileStatus_Id { get; set; }
        /// <summary>
        /// EncodeProfile_Id is a plain int with no navigation property to EncodeProfile, so lazy
        /// loading never follows it and the profile has to be fetched by a separate query on that
        /// id.
        /// </summary>
        public virtual int EncodeProfile_Id { get; set; }
        public virtual bool? EncodeProfileStatus_IsStreaming { get; set; }
        public virtual bool? EncodeProfileStatus_IsImageEnable { get; set; }
    }

    public partial class EncodeProfile_KLV
    {
        public virtual int ID { get; set; }
        /// <summary>
        /// Both ids are plain ints with no navigation properties, so this row links a profile to a
        /// KLV stream source only by value.
        /// </summary>
        public virtual int EncodeProfileID { get; set; }
        public virtual int KLVStreamSourceID { get; set; }
    }

    public partial class FORMAT
    {
        public virtual int ID { get; set; }
        public virtual string ISCI { get; set; }
        /// <summary>
        /// The suffix is needed because C# forbids a member with the same name as its enclosing
        /// class; the column it reads is set by the model mapping, not by this name.
        /// </summary>
        public virtual string FORMAT1 { get; set; }
        public virtual string PATH { get; set; }
        public virtual string FILENAME { get; set; }
        public virtual DateTime? FDATE { get; set; }
    }

    public partial class ImageGeneration
    {
        public virtual int Id { get; set; }
        public virtual int ChannelId { get; set; }
        public virtual string ImageFileName { get; set; }
        public virtual DateTime? CrDate { get; set; }
    }

    public partial class EncodeProfile_Audio
    {
        public virtual int ID { get; set; }
        public virtual int EncodeProfileID { get; set; }
        public virtual int AudioStreamSourceID { get; set; }
        /// <summary>
        /// Loaded on first read from AudioStreamSourceID while the context is open. Reading it for
        /// every row of a list runs one query per row unless the query used Include.
        /// </summary>
        public virtual AudioStreamSource AudioStreamSource { get; set; }
    }

    public partial class AudioStreamSource
    {
        public virtual int AudioStreamSourceID { get; set; }
        public virtual string Source_IP { get; set; }
        public virtual string Source_Port { get; set; }
        public virtual string Restream_IP { get; set; }
        public virtual string Restream_Port { get; set; }
    }

    public partial class KLVStreamSource
    {
        public virtual int KLVStreamSourceID { get; set; }
        public virtual string KlvType { get; set; }
        public virtual string Source_IP { get; set; }
        public virtual string Source_Port { get; set; }
        public virtual string Restream_IP { get; set; }
        public virtual string Restream_Port { get; set; }
        /// <summary>
        /// Capture and Production are bool?, so a filter written as Capture == true leaves out rows
        /// where the column is null as well as rows where it is false.
        /// </summary>
        public virtual bool? Capture { get; set; }
        public virtual bool? Production { get; set; }
    }

    public partial class MAINBANK
    {
        public virtual int ID { get; set; }
        public virtual string ISCI { get; set; }
        public virtual string PRODUCT { get; set; }
        public virtual string Client { get; set; }
    }

    public partial class ProcessingProduct
    {
        public virtual int ProcessingProductID { get; set; }
        public virtual string ProductName { get; set; }
        public virtual DateTime? ProductDate { get; set; }
        public virtual int? ProcessedStatus { get; set; }
        /// <summary>
        /// Starts as an empty list so that a ProcessingProduct created with new can take audit rows
        /// before it is attached. Once the entity is tracked, lazy loading fills it with the audits
        /// whose ProcessingProductID equals this ProcessingProductID.
        /// </summary>
        public virtual ICollection<ProcessingProductsAudit> ProcessingProductsAudits { get; set; } = new List<ProcessingProductsAudit>();
    }

    public partial class ProcessingProductsAudit
    {
        public virtual int ProcessingProductsAuditID { get; set; }
        public virtual int ProcessingProductID { get; set; }
        public virtual int? Status { get; set; }
        public virtual string Remarks { get; set; }
        public virtual DateTime? CrDate { get; set; }
        /// <summary>
        /// The other end of ProcessingProduct.ProcessingProductsAudits, reached through the
        /// non-nullable ProcessingProductID, so every audit row points to one product.
        /// </summary>
        public virtual ProcessingProduct ProcessingProduct { get; set; }
    }

    public partial class StreamLogRaw
    {
        public virtual int StreamLogRawID { get; set; }
        /// <summary>
        /// ID is a string column separate from the key StreamLogRawID, so lookups by key use
        /// StreamLogRawID, not this value.
        /// </summary>
        public virtual string ID { get; set; }
        public virtual string ISCI { get; set; }
        public virtual string USERNAME { get; set; }
        public virtual string LOCATION { get; set; }
        public virtual string MARKIN { get; set; }
        public virtual string MARKOUT { get; set; }
        public virtual int? OFFSET { get; set; }
        public virtual int? PROCESSED { get; set; }
        public virtual DateTime? PRODUCTDATE { get; set; }
        /// <summary>
        /// FormatIDKey is a long? while FORMAT.ID is an int, so comparing the two widens the int
        /// implicitly, but copying this value into an int needs an explicit cast that can overflow
        /// above int.MaxValue.
        /// </summary>
        public virtual long? FormatIDKey { get; set; }
    }

    public partial class SystemServiceSetting
    {
        public virtual int ID { get; set; }
        public virtual int? ServiceType { get; set; }
        public virtual int? ServiceUniqueSystemID { get; set; }
        public virtual string ServiceServerName { get; set; }
        public virtual string ServiceServerIP { get; set; }
        public virtual string ServiceCommandQueueName { get; set; }
        public virtual string ServiceControlQueueName { get; set; }
        public virtual string ServiceMSQueueName { get; set; }
        public virtual string ServiceGUIInputQueueName { get; set; }
        public virtual string ServiceGUIOutputQueueName { get; set; }
        public virtual string ServiceDBInformationRequestQueueName { get; set; }
        public virtual string ServiceDBInformationUpdateQueueName { get; set; }
        public virtual DateTime? LastUpdatedDate { get; set; }
    }

    public partial class TelemetryStreamSearch_Edits
    {
        public virtual int ID { get; set; }
        public virtual string Isci { get; set; }
        public virtual string SearchIsci { get; set; }
        public virtual int? EDLPosition { get; set; }
        public virtual string RecIn { get; set; }
        public virtual int? RecInFrame { get; set; }
        public virtual string RecOut { get; set; }
        public virtual int? RecOutFrame { get; set; }
        public virtual string EditIn { get; set; }
        public virtual int? EditInFrame { get; set; }
        public virtual string EditOut { get; set; }
        public virtual int? EditOutFrame { get; set; }
        public virtual string SearchIsciIn { get; set; }
        public virtual int? SearchIsciInFrame { get; set; }
        public virtual string SearchIsciOut { get; set; }
        public virtual int? SearchIsciOutFrame { get; set; }
        /// <summary>
        /// Processed is a short? while StreamLogRaw.PROCESSED and ProcessingProduct.ProcessedStatus
        /// are int?, so copying a value from those into this one needs an explicit narrowing cast.
        /// </summary>
        public virtual short? Processed { get; set; }
    }

    public partial class VirtualLoggerClient
    {
        public virtual int Id { get; set; }
        public virtual string MachineIP { get; set; }
        public virtual bool? IsActive { get; set; }
        /// <summary>
        /// Both foreign keys are nullable. When EncodeProfile_Id or RestreamerProfile_Id is null,
        /// the matching navigation property below stays null after loading, so callers check it
        /// before use.
        /// </summary>
        public virtual int? EncodeProfile_Id { get; set; }
        public virtual int? RestreamerProfile_Id { get; set; }
        public virtual EncodeProfile EncodeProfile { get; set; }
        public virtual RestreamerProfile RestreamerProfile { get; set; }
    }

    public partial class RestreamerProfile
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string SendCommand { get; set; }
        public virtual string Port { get; set; }
        public virtual string RecievedCommand { get; set; }
        public virtual string Description { get; set; }
    }

    public partial class WebRoot
    {
        public virtual int WebRootID { get; set; }
        public virtual string WebFormat { get; set; }
        public virtual string WebRoot1 { get; set; }
        public virtual string FolderPath { get; set; }
    }

    public partial class WebVideoSetting
    {
        public virtual int WebVideoSettingsID { get; set; }
        public virtual string WebRoot { get; set; }
        public virtual string FolderPath { get; set; }
    }

    public partial class up_Geo_TF_Simple_Result
    {
        /// <summary>
        /// The property name is what binds this member to the result column the procedure returns,
        /// so renaming it breaks the mapping.
        /// </summary>
        public string isci { get; set; }
    }

    public partial class SensorData_DemoData_Result
    {
        /// <summary>
        /// Every column arrives as a string, so numeric use of any of them needs parsing, and a
        /// null column gives a null string rather than an empty one.
        /// </summary>
        public string LATITUDE { get; set; }
        public string LONGITUDE { get; set; }
        public string HEIGHT { get; set; }
        public string SPEED { get; set; }
        public string HEADING { get; set; }
        public string ACADDR { get; set; }
        public string TIME_HR { get; set; }
    }
}
