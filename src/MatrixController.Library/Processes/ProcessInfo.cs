/*
 * Holds a read-only snapshot of one application process record. CSLA's child data portal fills it
 * from an AppProcess entity, and the name of the server the process runs on comes from the related
 * server entity.
 */
using System;
using Csla;
using MatrixController.Library.Enums;
using MatrixController.Library.SysAudit;
using System.Management;
using static MatrixController.Library.App_Util;
using System.Windows.Forms;
using MatrixController.Library.Servers;
using System.ComponentModel;
using MatrixController.Library.AppConfig;
using MatrixController.DataAccess;
using Csla.Data;

namespace MatrixController.Library.Processes
{
    [Serializable()]
    public class ProcessInfo : ReadOnlyBase<ProcessInfo>
    {

        #region Properties

        public int AppProcess_Id { get; set; }

        public int ProcessID { get; set; }

        public string ProcessName { get; set; }

        public string Description { get; set; }

        public string ServerName { get; set; }

        public string Version { get; set; }

        #endregion

        #region Data Access

        /// <summary>
        /// The CSLA data portal calls this for a child fetch. It copies each column across: the
        /// process id comes from AppProcess_PID, and the server name is read through the related
        /// ServerName entity's ServerName1.
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.AppProcess data)
        {
            AppProcess_Id = data.AppProcess_Id;
            ProcessID = data.AppProcess_PID;
            ProcessName = data.AppProcess_Name;
            Description = data.AppProcess_Description;
            Version = data.AppProcess_Version;
            ServerName = data.ServerName.ServerName1;
        }

        #endregion
    }
}
