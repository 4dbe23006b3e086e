/*
 * Loads, edits and saves one system configuration row through Entity Framework under CSLA.
 * GetSystemObject fetches one row by id through the data portal; a parent collection can also
 * drive creation, fetching and the insert, update and delete handlers. Fetching copies the row
 * into tracked properties, decrypts the linked database server login into a DBSchema when such a
 * server exists, then marks the object old. Each write records an EXECUTE audit entry first, then
 * COMPLETED on success or ERROR with the exception text before rethrowing. An error log database
 * value below 1 is stored as null, and deletion only sets a flag.
 */
using Csla;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using MatrixController.Library.SysAudit;
using MatrixController.Library.Enums;
using Csla.Data;
using MatrixController.DataAccess;
using System.ComponentModel.DataAnnotations;
using MatrixController.Library.VBMaster;

namespace MatrixController.Library.SystemObject
{
    [Serializable()]
    public class SystemObject : BusinessBase<SystemObject>
    {
        /// <summary>
        /// These registered properties take part in CSLA dirty tracking and validation rules.
        /// </summary>
        public static PropertyInfo<string> System_NameProperty = RegisterProperty<string>(c => c.System_Name);
        public static PropertyInfo<string> System_DescriptionProperty = RegisterProperty<string>(c => c.System_Description);
        public static PropertyInfo<int> System_ErrorLogDBProperty = RegisterProperty<int>(c => c.System_ErrorLogDB);
        public static PropertyInfo<ErrorLevel> System_LogFileLevelProperty = RegisterProperty<ErrorLevel>(c => c.System_LogFileLevel);
        public static PropertyInfo<ErrorLevel> System_LogViewerLevelProperty = RegisterProperty<ErrorLevel>(c => c.System_LogViewerLevel);
        /// <summary>
        /// The plain fields below are not registered, so setting System_Id, DBServer_IsAvailable or
        /// System_Database never makes IsDirty true.
        /// </summary>
        private int _system_Id;
        private bool _isDBAvailable;
        private DBSchema system_Database;

        public int System_Id
        {
            get { return _system_Id; }
            set { _system_Id = value; }
        }

        [Required]
        public string System_Name
        {
            get { return GetProperty(System_NameProperty); }
            set { SetProperty(System_NameProperty, value); }
        }
        public string System_Description
        {
            get { return GetProperty(System_DescriptionProperty); }
            set { SetProperty(System_DescriptionProperty, value); }
        }
        [Required]
        public int System_ErrorLogDB
        {
            get { return GetProperty(System_ErrorLogDBProperty); }
            set { SetProperty(System_ErrorLogDBProperty, value); }
        }
        public ErrorLevel System_LogFileLevel
        {
            get { return GetProperty(System_LogFileLevelProperty); }
            set { SetProperty(System_LogFileLevelProperty, value); }
        }
        public ErrorLevel System_LogViewerLevel
        {
            get { return GetProperty(System_LogViewerLevelProperty); }
            set { SetProperty(System_LogViewerLevelProperty, value); }
        }

        public bool DBServer_IsAvailable
        {
            get { return _isDBAvailable; }
            set { _isDBAvailable = value; }
        }
        public DBSchema System_Database
        {
            get { return system_Database; }
            set { system_Database = value; }
        }

        protected override void AddBusinessRules()
        {
            // Together with [Required], this keeps System_ErrorLogDB at 1 or more; the -1 used for
            // "none" breaks the rule and makes the object invalid.
            BusinessRules.AddRule(new Csla.Rules.CommonRules.MinValue<int>(System_ErrorLogDBProperty, 1));
            base.AddBusinessRules();
        }

        public static SystemObject GetSystemObject(int id)
        {
            return DataPortal.Fetch<SystemObject>(id);
        }

        /// <summary>
        /// MarkAsChild means a parent's Child_Insert, Child_Update and Child_DeleteSelf calls
        /// persist the object.
        /// </summary>
        private SystemObject()
        { /* Prevent direct creation */
            MarkAsChild();
        }

        [RunLocal()]
        protected override void Child_Create()
        {
            // -1 stands for "not saved yet" until Child_Insert copies back the database id.
            System_Id = -1;
            System_ErrorLogDB = -1;
            // The rules are checked at once so the new object reports the broken MinValue rule: -1
            // is below 1, so IsValid is false until a log database is chosen.
            BusinessRules.CheckRules();
        }

        private void DataPortal_Fetch(int id)
        {
            // The false argument tells CSLA the string is the connection string itself; the
            // manager lets nested calls in the same context share one object context.
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                // Single throws when no row, or more than one row, has this id.
                Child_Fetch(ctx.ObjectContext.Systems.Where(r => r.System_Id == id).Single());
            }
        }

        private void Child_Fetch(MatrixController.DataAccess.System data)
        {
            System_Id = data.System_Id;
            System_Name = data.System_Name;
            System_Description = data.System_Description;
            // A null column becomes -1, so the fetched object fails the MinValue rule until a log
            // database is set.
            System_ErrorLogDB = data.System_ErrorLogDB.GetValueOrDefault(-1);
            // The columns are Int16, so the INFO default is cast to short before converting back
            // to the enum; null levels read as INFO.
            System_LogFileLevel = (ErrorLevel)data.System_LogFileLevel.GetValueOrDefault((short)ErrorLevel.INFO);
            System_LogViewerLevel = (ErrorLevel)data.System_LogViewerLevel.GetValueOrDefault((short)ErrorLevel.INFO);
            // Availability depends only on whether a DBServer row is linked; when none is,
            // System_Database keeps its current value (null on a fresh fetch).
            DBServer_IsAvailable = data.DBServer == null ? false : true;
            if (DBServer_IsAvailable)
            {
                // The stored password is TripleDES-decrypted, with Global.SALT passed in both
                // secret arguments, before it goes into the schema.
                System_Database = new DBSchema()
                {
                    Server = data.DBServer.DBServer_ServerName,
                    DBName = data.DBServer.DBServer_DBName,
                    Username = data.DBServer.DBServer_Username,
                    Password = App_Util.CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(data.DBServer.DBServer_Password, Global.SALT, Global.SALT),
                };
            }
            // Without MarkOld the property sets above would leave the object new and dirty, and a
            // save would insert a second row instead of updating.
            MarkOld();
        }

        private void Child_Update()
        {
            // An unchanged object skips the database and writes no audit entries.
            if (IsDirty)
            {
                using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                {
                    // The EXECUTE entry is written before any change, so an attempt is recorded
                    // even when the save later fails.
                    SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management", string.Format("{0} Command.", "UPDATE"), AuditResult.EXECUTE);
                    // For example, -1 or 0 is stored as null, while 3 is stored as 3.
                    int? logErrorDB = null; if (System_ErrorLogDB > 0) logErrorDB = System_ErrorLogDB;
                    // If no row has this id, data is null and the next line throws outside the
                    // try, so only the EXECUTE entry is written.
                    var data = ctx.ObjectContext.Systems.Where(r => r.System_Id == System_Id).FirstOrDefault();
                    // Only these five columns are copied back; the DBServer link and the deleted
                    // flag are left as stored.
                    data.System_Name = System_Name;
                    data.System_Description = System_Description;
                    data.System_ErrorLogDB = logErrorDB;
                    data.System_LogFileLevel = (Int16)System_LogFileLevel;
                    data.System_LogViewerLevel = (Int16)System_LogViewerLevel;
                    try
                    {
                        ctx.ObjectContext.SaveChanges();
                        SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management", string.Format("{0} Command.", "UPDATE"), AuditResult.COMPLETED);
                    }
                    catch (Exception ex)
                    {
                        SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management -> " + ex.Message, string.Format("{0} Command.", "UPDATE"), AuditResult.ERROR);
                        // A bare throw passes the original exception and stack up to the caller
                        // after the audit entry.
                        throw;
                    }
                }
            }
        }

        private void Child_Insert()
        {
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management", string.Format("{0} Command.", "INSERT"), AuditResult.EXECUTE);
                int? logErrorDB = null; if (System_ErrorLogDB > 0) logErrorDB = System_ErrorLogDB;

                // New rows start with the deleted flag cleared.
                var data = new MatrixController.DataAccess.System
                {
                    System_Name = System_Name,
                    System_Description = System_Description,
                    System_ErrorLogDB = logErrorDB,
                    System_IsDeleted = false,
                    System_LogFileLevel = (Int16)System_LogFileLevel,
                    System_LogViewerLevel = (Int16)System_LogViewerLevel,
                };
                try
                {
                    ctx.ObjectContext.AddToSystems(data);
                    ctx.ObjectContext.SaveChanges();
                    // SaveChanges fills in the database-generated key, which replaces the -1
                    // placeholder.
                    System_Id = data.System_Id;
                    SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management", string.Format("{0} Command.", "INSERT"), AuditResult.COMPLETED);
                }
                catch (Exception ex)
                {
                    SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management -> " + ex.Message, string.Format("{0} Command.", "INSERT"), AuditResult.ERROR);
                    throw;
                }
            }
        }

        private void Child_DeleteSelf()
        {
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management", string.Format("{0} Command.", "DELETE"), AuditResult.EXECUTE);
                var data = ctx.ObjectContext.Systems.Where(r => r.System_Id == System_Id).FirstOrDefault();
                // The row is kept and only flagged, so the delete is soft.
                data.System_IsDeleted = true;
                try
                {
                    // Only the first component of this system whose service type is Director has
                    // its configuration cleared, and that change is saved in the same SaveChanges
                    // as the flag.
                    var eshare = ctx.ObjectContext.SystemComponents.Where(r => r.System_Id == System_Id && r.Component.ComponentClass.ComponentServiceType == (int)ServiceType.Director).FirstOrDefault();
                    if (eshare != null) eshare.Component.Component_Configuration = null;
                    ctx.ObjectContext.SaveChanges();
                    SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management", string.Format("{0} Command.", "DELETE"), AuditResult.COMPLETED);
                }
                catch (Exception ex)
                {
                    // The exception message is appended to the audit text so the ERROR entry shows
                    // the reason.
                    SysAuditCommand.ExecuteCommand(GetType().FullName, System_Name, "System Management -> " + ex.Message, string.Format("{0} Command.", "DELETE"), AuditResult.ERROR);
                    throw;
                }
            }
        }
    }
}
