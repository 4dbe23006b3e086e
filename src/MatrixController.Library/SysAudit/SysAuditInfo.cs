/*
 * Builds a read-only, display-ready audit entry from a SysAudit data row when CSLA fetches it as a
 * child.
 */
using System;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using MatrixController.Library.Enums;

namespace MatrixController.Library.SysAudit
{
	[Serializable]
	public class SysAuditInfo : ReadOnlyBase<SysAuditInfo>
	{

		public int SysAudit_Id { get; set; }
		public string SysAudit_Message { get; set; }
		public AuditResult SysAudit_Status { get; set; }

		private void Child_Fetch(DataAccess.SysAudit data)
		{
			this.SysAudit_Id = data.SysAudit_Id;
			// A null status becomes 0 before the cast.
			this.SysAudit_Status = (AuditResult)data.SysAudit_Status.GetValueOrDefault();
			// Empty date or creator fields produce "[]", which the final Replace strips. "Stopped"
			// and "Running" in the description become "Stop" and "Start".
			this.SysAudit_Message = string.Format("ID:{0} - [{1}] [{2}] - {3}]->{4}-> {5}", data.SysAudit_Id, data.SysAudit_CrDate, data.SysAudit_CrBy, data.SysAudit_Action, data.SysAction_Description.Replace("Stopped", "Stop").Replace("Running", "Start"), ((AuditResult)data.SysAudit_Status.GetValueOrDefault()).ToString()).Replace("[]", "");

		    if (data.SysAudit_Status.GetValueOrDefault() == (int)AuditResult.EXECUTE)
                this.SysAudit_Message = string.Format("{0}  {1}", this.SysAudit_Message, "Please wait...................................");
		}
	}
}
