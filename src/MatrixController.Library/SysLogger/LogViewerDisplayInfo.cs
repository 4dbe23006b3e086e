namespace MatrixController.Library.SysLogger
{
    using System;

    /// <summary>
    /// Used for Viewing the Log, you can set the default view to the end of the log especially when a new item is added.
    /// This is cached
    /// </summary>
    [Serializable]
    public class LogViewerDisplayInfo: Csla.ReadOnlyBase<LogViewerDisplayInfo>
    {
        /// <summary>
        /// Item Id
        /// </summary>
        public int SysLogger_Id { get; set; }

        /// <summary>
        /// Status of the Log
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Server
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Application
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }

        public string DateTimeDisplay { get; set; }

        public DateTime ErrorDate { get; set; }

        #region cachablility
        private void Child_Fetch(MatrixController.DataAccess.SysLogger data)
        {
            this.SysLogger_Id = data.SysLogger_Id;
            this.Type = data.SysLogger_Type;
            // Falls back to the related ServerName1 entity; if that is also null this throws.
            this.MachineName = data.ServerName != null ? data.ServerName : data.ServerName1.ServerName1;
            this.Application = data.SysLogger_Application;
            this.Message = data.SysLogger_Message;
            // A missing creation date becomes DateTime.MinValue.
            this.ErrorDate = data.SysLogger_CrDate.GetValueOrDefault();
            // Two-digit year and hundredths of a second; a missing date shows as "01-01-01
            // 00:00:00 00".
            this.DateTimeDisplay = data.SysLogger_CrDate.GetValueOrDefault().ToString("MM-dd-yy HH:mm:ss ff");
        }
        #endregion
    }
}
