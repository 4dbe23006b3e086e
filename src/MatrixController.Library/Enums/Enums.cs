/*
 * Enumerations shared across the library for service and component kinds, status codes, tab and
 * index positions, modes and enhancement settings. Several assign explicit numbers with gaps or
 * out of declaration order. Values must be read from the assignments, not the position, and a
 * member without a value takes the previous member's value plus one.
 */
namespace MatrixController.Library.Enums
{
    public enum DB_Datasource
    {
        Microsoft_SQL_Server,
        Existing_Connection
    }

    public enum ServerStatus
    {
        /// <summary>
        /// Starting at 1 makes Disconnected 2, Active 3 and Warning 4; no member is 0, so
        /// default(ServerStatus) matches no name.
        /// </summary>
        Connected = 1,
        Disconnected,
        Active,
        Warning
    }

    public enum TabControl
    {
        /// <summary>
        /// GettingStarted through Components take 1 to 3, value 4 has no member, and Mission
        /// follows Console as 9.
        /// </summary>
        GettingStarted = 1,
        Summary,
        Components,
        Services = 5,
        VideoEnhancement = 6,
        LogViewer = 7,
        Console = 8,
        Mission,
    }

    public enum ServicesIndex
    {
        CellId,
        /// <summary>
        /// Only CellId (0) and Response (7) are named; positions 1 to 6 have no member.
        /// </summary>
        Response = 7,
    }

    public enum ChannelIndex
    {
        /// <summary>
        /// Implicit values run 0 to 6 in declaration order, so inserting a member shifts every
        /// later index.
        /// </summary>
        CellId,
        CellName,
        CellRecording,
        CellAnalysis,
        CellPlayer,
        CellTelemetry,
        CellIsRecordingUnbound
    }

    #region Process Service Types
    public enum ServiceType
    {
        /// <summary>
        /// VirtualLogger is 6 though declared after TelemetryService (7); 11 and 13 to 19 are
        /// unused and None is 20.
        /// </summary>
        Director = 0,
        DB_Access = 1,
        ProdGen = 2,
        StreamRawCapture = 3,
        XcodeCap = 4,
        XcodeRestream = 5,
        TelemetryService = 7,
        VirtualLogger = 6,
        VBController = 8,
        LoadbalancingService = 9,
        VideoEnhancement = 10,
        Processor = 12,
        None = 20
    }

    public enum ComponentType
    {
        /// <summary>
        /// ALL is -1, outside the range 1 to 4 used by the concrete kinds.
        /// </summary>
        ALL=-1,
        WINSERVICE = 1, 
        WEBSERVICE = 2,
        APPLICATION = 3,
        WEBAPPLICATION = 4
    }

    public enum ChannelStatus
    {
        Alive = 1,
        Dead = 2
    }

    public enum RecordingStatus
    {
        Record = 0,
        NotRecord = 1,
        Unknown= 2
    }

    public enum AssetEnum
    {
        Mission, TargetFolder
    }

    public enum ProcessingStatus
    {
        /// <summary>
        /// Completed is 2 and Processed 3; Failure jumps to 10, leaving 4 to 9 unused.
        /// </summary>
        Pending=1, Completed, Processed, Failure = 10
    }

    public enum ProcessedAuditStatus
    {
        /// <summary>
        /// Steps run 1 to 7 in declaration order, and Failure is 10, apart from them.
        /// </summary>
        PassAssetValidation=1, 
        CopyingFile,
        ReadyToProcess,                                                                                                                                 
        ProcessedSessionCreated,                                                                                                                                  
        Processed, 
        ReadyToDeliver, 
        Completed, 
        Failure = 10
    }

    public enum AuditResult
    {
        EXECUTE=0,
        COMPLETED=1,
        FAILED=2,
        ERROR=3,
        PROGRESS=4
    }
    #endregion

    #region Mode Types

    public enum ServiceMode
    {
        BOTH=0,
        LOCAL=1, 
        SERVER=2
    }

    #endregion

    #region Enhancement Params
    public enum ProgressStatus
    {
        Inactive = 0, 
        Error, 
        Waiting, 
        Ready
    }

    public enum StateCommand
    {
        CREATE, 
        UPDATE, 
        DELETE, 
        READ, 
        CANCEL, 
        SAVE, 
        INIT
    }
    #endregion


    /// <summary>
    /// Startup service state
    /// </summary>
    public enum StartupState
    {
        /// <summary>
        /// With no explicit values, Enabled is 0 and so is the default, and Unknown is 4.
        /// </summary>
        Enabled,
        Disabled,
        Refused,
        Error,
        Unknown
    }

    /// <summary>
    /// Error level
    /// </summary>
    public enum ErrorLevel
    {
        /// <summary>
        /// TRACE EVENT
        /// </summary>
        TRACE,
        /// <summary>
        /// DEBUG EVENT
        /// </summary>
        DEBUG,
        /// <summary>
        /// INFO EVENT
        /// </summary>
        INFO
        
    }

    public enum EnhancementPlatform
    {
        /// <summary>
        /// Both is 0 and therefore the default value.
        /// </summary>
        Both=0,
        Catalina=1,
        MotionDSP =2
    }
}
