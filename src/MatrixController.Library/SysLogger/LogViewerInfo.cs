/*
 * Builds one read-only row for the log viewer from a SysLogger entity. Nullable columns become
 * default values, the date is turned into display text, and, when asked, the first non-deleted
 * system of the log's server is looked up. The one-argument Child_Fetch skips that lookup.
 */
namespace MatrixController.Library.SysLogger
{
    using System;
    using System.Linq;
    using Csla;

    /// <summary>
    /// One log row of the log viewer, with the system its server belongs to
    /// </summary>
    [Serializable]
    public class LogViewerInfo : ReadOnlyBase<LogViewerInfo>
    {
        public int SysLogger_Id { get; set; }

        public string Type { get; set; }

        public string MachineName { get; set; }

        public string Application { get; set; }

        public string Message { get; set; }

        public string DateTimeDisplay { get; set; }

        public DateTime ErrorDate { get; set; }

        public int Source_Id { get; set; }

        public bool MarkRead { get; set; }

        /// <summary>
        /// System of the log's server, 0 when the server is in no system
        /// </summary>
        public int System_ID { get; set; }

        #region cachablility
        /// <summary>
        /// Passes false, so System_ID stays 0 and the server's components are not walked.
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.SysLogger data)
        {
            Child_Fetch(data, false);
        }

        private void Child_Fetch(MatrixController.DataAccess.SysLogger data, bool linkWithSystem)
        {
            this.SysLogger_Id = data.SysLogger_Id;
            this.Type = data.SysLogger_Type;
            // Prefers the entry's own ServerName text. When that is null, it falls back to the
            // name of the related server entity, and otherwise to null.
            this.MachineName = data.ServerName != null ? data.ServerName : (data.ServerName1 != null ? data.ServerName1.ServerName1 : null);
            this.Application = data.SysLogger_Application;
            this.Message = data.SysLogger_Message;
            // A missing date becomes DateTime.MinValue, both here and in the display text below.
            this.ErrorDate = data.SysLogger_CrDate.GetValueOrDefault();
            // Month, day and two-digit year, then 24-hour time and hundredths of a second.
            this.DateTimeDisplay = data.SysLogger_CrDate.GetValueOrDefault().ToString("MM-dd-yy HH:mm:ss ff");
            this.Source_Id = data.Source_Id.GetValueOrDefault();
            this.MarkRead = data.SysLogger_MarkRead.GetValueOrDefault();

            // Walks every component of the server and every system link of those components. It
            // keeps links whose system deleted flag is false or null and takes the first
            // System_Id. When the server has no related entity, the lookup is skipped and
            // System_ID keeps its default of 0.
            if (linkWithSystem && data.ServerName1 != null)
                this.System_ID = data.ServerName1.Components
                    .SelectMany(c => c.SystemComponents)
                    .Where(s => s.System.System_IsDeleted != true)
                    .Select(s => s.System_Id)
                    .FirstOrDefault();
        }
        #endregion
    }
}
