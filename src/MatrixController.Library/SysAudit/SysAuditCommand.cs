/*
 * Writes audit records to, and soft-clears them from, the configuration database's SysAudits table
 * as a CSLA command. The static helpers fill a private instance and run it through
 * DataPortal.Execute. DataPortal_Execute then branches on MethodTypeMethods. ExecuteCommand
 * inserts one row built from the class name, source, action, description and result, and
 * ClearCommand marks the existing rows deleted.
 */
using Csla;
using System;
using System.Linq;

namespace MatrixController.Library.SysAudit
{
    [Serializable]
    public class SysAuditCommand : CommandBase<SysAuditCommand>
    {
        #region Business Methods
        #region Properties
        /// <summary>
        /// Chooses the branch in DataPortal_Execute. ExecuteCommand is the default because it is
        /// the first member.
        /// </summary>
        public enum MethodType
        {
            ExecuteCommand,
            ClearCommand
        }

        private string _SysAuditCommand_ClassName;
        private string _SysAuditCommand_Action;
        private string _SysAuditCommand_Description;
        private Enums.AuditResult _SysAuditCommand_AuditResult;
        private string _SysAuditCommand_Source;
        private MethodType _MethodTypeMethods;

        public string SysAuditCommand_ClassName
        { get { return _SysAuditCommand_ClassName; } set { _SysAuditCommand_ClassName = value; } }

        public string SysAuditCommand_Action
        { get { return _SysAuditCommand_Action; } set { _SysAuditCommand_Action = value; } }

        public string SysAuditCommand_Description
        { get { return _SysAuditCommand_Description; } set { _SysAuditCommand_Description = value; } }

        public Enums.AuditResult SysAuditCommand_AuditResult
        { get { return _SysAuditCommand_AuditResult; } set { _SysAuditCommand_AuditResult = value; } }

        public string SysAuditCommand_Source
        { get { return _SysAuditCommand_Source; } set { _SysAuditCommand_Source = value; } }

        public MethodType MethodTypeMethods
        {
            get { return _MethodTypeMethods; }
            set { _MethodTypeMethods = value; }
        }
        #endregion
        #region Common
        /// <summary>
        /// Sets no text fields, because the clear branch reads none of them.
        /// </summary>
        public static void ClearCommand()
        {
            Csla.DataPortal.Execute<SysAuditCommand>(new SysAuditCommand() { MethodTypeMethods = MethodType.ClearCommand });
        }

        //Reports
        public static SysAuditCommand ExecuteCommandReportTrace(string className, string actionDescription)
        {
            // Leaves Source and Action null. C# concatenation treats null as empty, so the stored
            // action becomes " : ".
            return Csla.DataPortal.Execute<SysAuditCommand>(new SysAuditCommand()
            {
                SysAuditCommand_ClassName = className,
                SysAuditCommand_Description = actionDescription,
                SysAuditCommand_AuditResult = Enums.AuditResult.EXECUTE,
                MethodTypeMethods = MethodType.ExecuteCommand
            });
        }

        /// <summary>
        /// Same as the trace helper, except that the row's status is FAILED instead of EXECUTE.
        /// </summary>
        public static SysAuditCommand ExecuteCommandReportError(string className, string actionDescription)
        {
            return Csla.DataPortal.Execute<SysAuditCommand>(new SysAuditCommand()
            {
                SysAuditCommand_ClassName = className,
                SysAuditCommand_Description = actionDescription,
                SysAuditCommand_AuditResult = Enums.AuditResult.FAILED,
                MethodTypeMethods = MethodType.ExecuteCommand
            });
        }

        /// <summary>
        /// Returns the command object that the data portal hands back after it runs.
        /// </summary>
        public static SysAuditCommand ExecuteCommand(string className, string actionSource, string actionName, string actionDescription, Enums.AuditResult auditResult)
        {
            return Csla.DataPortal.Execute<SysAuditCommand>(new SysAuditCommand()
            {
                SysAuditCommand_ClassName = className,
                SysAuditCommand_Source = actionSource,
                SysAuditCommand_Action = actionName,
                SysAuditCommand_Description = actionDescription,
                SysAuditCommand_AuditResult = auditResult,
                MethodTypeMethods = MethodType.ExecuteCommand
            });
        }

        /// <summary>
        /// Private so that every instance is built by a static helper with its MethodTypeMethods
        /// set.
        /// </summary>
        private SysAuditCommand() { }

        /// <summary>
        /// Any value other than ExecuteCommand takes the clear branch.
        /// </summary>
        protected override void DataPortal_Execute()
        {
            using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                if (MethodTypeMethods == MethodType.ExecuteCommand)
                {
                    // Joins source and action with " : ", so "Grid" and "Save" are stored as "Grid
                    // : Save". The creator is stored as "MachineName -> UserName", or null when no
                    // current user exists. The status holds the enum's integer value.
                    var r = new
                                 DataAccess.SysAudit()
                                 {
                                     SysAudit_Class = SysAuditCommand_ClassName,
                                     SysAudit_Action = SysAuditCommand_Source + " : " + SysAuditCommand_Action,
                                     SysAction_Description = SysAuditCommand_Description,
                                     SysAudit_Status = (int)SysAuditCommand_AuditResult,
                                     SysAudit_CrBy = (Global.CURRENT_USER == null) ? null : Global.CURRENT_USER.MachineName + " -> " + Global.CURRENT_USER.UserName
                                 };
                    // Only queues the insert, and nothing is written until SaveChanges on the next
                    // line.
                    ctx.ObjectContext.AddToSysAudits(r);

                    ctx.ObjectContext.SaveChanges();
                }
                else
                {
                    // Selects both false and null, so rows whose flag was never set are also
                    // cleared. Rows already marked true are left alone.
                    var result = from r in ctx.ObjectContext.SysAudits
                                 where r.SysAudit_IsDeleted == false ||
                                     r.SysAudit_IsDeleted == null
                                 select r;
                    try
                    {
                        foreach (var r in result)
                        {
                            // A soft delete: the rows stay in the table with only their flag
                            // changed.
                            r.SysAudit_IsDeleted = true;
                        }
                        // Writes all the flag changes in one SaveChanges call after the loop,
                        // rather than one call per row.
                        ctx.ObjectContext.SaveChanges();
                    }
                    catch (Exception) { throw; }
                }
            }
        }

        #endregion
        #endregion
    }
}
