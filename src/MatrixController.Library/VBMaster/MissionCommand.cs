/*
 * CSLA command that works on asset records and files for one product in the database described by
 * a DBSchema. FactoryType picks the branch in DataPortal_Execute: CheckConstrains adds primary
 * keys to two tables, FileQuery builds DirectoryFiles from FORMAT rows joined to MAINBANK, and
 * FileVerification reduces DirectoryFiles to distinct paths that exist. ExecuteFileVerification,
 * DeleteDirectoryFile and DeleteMission all reuse dbSchema, AssetEnum and Product_Name set by a
 * factory, and the first two also need DirectoryFiles filled first. Each step records its start or
 * result through SysAuditCommand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using MatrixController.Library.Enums;
using MatrixController.Library.SysAudit;
using System.Data.Objects;
using System.Data.SqlClient;
using System.ServiceProcess;

namespace MatrixController.Library.VBMaster
{
    [Serializable]
    public class MissionCommand : CommandBase<MissionCommand>
    {
        public enum FactoryTypeEnum { CheckConstrains, FileVerification, FileQuery }

        public string Product_Name { get; set; }
        DBSchema dbSchema { get; set; }
        FactoryTypeEnum FactoryType { get; set; }
        public AssetEnum AssetEnum { get; set; }
        /// <summary>
        /// Filled by the FileQuery branch, filtered by FileVerification and consumed by
        /// DeleteDirectoryFile; callers may also set it directly.
        /// </summary>
        public List<string> DirectoryFiles { get; set; }
        public static MissionCommand CheckConstrains(DBSchema db)
        {
            // DataPortal.Execute runs DataPortal_Execute and returns the resulting command object,
            // whose DirectoryFiles carries the query result.
            return DataPortal.Execute(new MissionCommand() { FactoryType = FactoryTypeEnum.CheckConstrains, dbSchema = db});
        }

        public static MissionCommand ExecuteFilesQueryCommand(DBSchema db, AssetEnum assetEnum, string productName)
        {
            return DataPortal.Execute(new MissionCommand() { FactoryType = FactoryTypeEnum.FileQuery, Product_Name = productName, dbSchema = db, AssetEnum = assetEnum });
        }

        public void ExecuteFileVerification()
        {
            FactoryType = FactoryTypeEnum.FileVerification;
            // Calls DataPortal_Execute on this instance directly rather than through DataPortal,
            // so it needs dbSchema and DirectoryFiles from an earlier factory call.
            DataPortal_Execute();
        }

        MissionCommand() { /* require use of factory methods */ }

        protected override void DataPortal_Execute()
        {
            // The template's placeholders receive, in order, Server, DBName, Username and
            // Password.
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), dbSchema.Server, dbSchema.DBName, dbSchema.Username, dbSchema.Password);
            using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
            {
                if (FactoryType == FactoryTypeEnum.CheckConstrains )
                {
                    // Each ALTER runs in its own try so a failure on the first table, such as SQL
                    // Server refusing a second primary key, does not skip the second; exceptions
                    // are discarded.
                    try
                    {
                        ctx.ObjectContext.ExecuteStoreCommand("ALTER TABLE StreamLogProducts ADD PRIMARY KEY (StreamLogProductsIDKey)");
                    }
                    catch (Exception ex)
                    { }

                    try
                    {
                        ctx.ObjectContext.ExecuteStoreCommand("ALTER TABLE StreamLogProductsData ADD PRIMARY KEY (StreamLogProductsDataIDKey)");
                    }
                    catch (Exception ex)
                    { }

                }
                else
                {
                    if (FactoryType == FactoryTypeEnum.FileQuery)
                    {
                        SysAuditCommand.ExecuteCommand(this.GetType().FullName, dbSchema.DBName, "Mission Purge", string.Format("{0} - {1} Command.", Product_Name, "Files Query"), AuditResult.EXECUTE);

                        IQueryable<FORMAT> list;
                        // Mission assets match on MAINBANK.PRODUCT under client "ARCHIVE"; any
                        // other AssetEnum value matches on MAINBANK.ISCI under client "TARGET
                        // FOLDER".
                        if (AssetEnum == AssetEnum.Mission)
                            list = from t1 in ctx.ObjectContext.FORMATs
                                   join t2 in ctx.ObjectContext.MAINBANKs
                                     on t1.ISCI equals t2.ISCI
                                   where t2.Client == "ARCHIVE" &&
                                         t2.PRODUCT == this.Product_Name
                                   select t1;
                        else
                            list = from t1 in ctx.ObjectContext.FORMATs
                                   join t2 in ctx.ObjectContext.MAINBANKs
                                     on t1.ISCI equals t2.ISCI
                                   where t2.Client == "TARGET FOLDER" &&
                                         t2.ISCI == this.Product_Name
                                   select t1;
                        // This local list shadows the property and is copied into it after the
                        // loop.
                        var DirectoryFiles = new List<string>();
                        foreach (var item in list)
                        {
                            // Rows missing either part of the path add nothing.
                            if (string.IsNullOrEmpty(item.PATH) || string.IsNullOrEmpty(item.FILENAME))
                                continue;

                            // Adds the separator so concatenation works: PATH "D:\media" and
                            // FILENAME "a.mxf" give "D:\media\a.mxf". This also edits the tracked
                            // entity, but this branch never calls SaveChanges.
                            if (!item.PATH.EndsWith("\\")) item.PATH = string.Concat(item.PATH, "\\");

                            var path = string.Format("{0}{1}", item.PATH, item.FILENAME);
                            DirectoryFiles.Add(path);
                        }
                        this.DirectoryFiles = DirectoryFiles;        
                    }
                    else
                    {
                        SysAuditCommand.ExecuteCommand(this.GetType().FullName, dbSchema.DBName, "Mission Purge", string.Format("{0} - {1} Command.", Product_Name, "Files Verification"), AuditResult.EXECUTE);
                        // Duplicates from the query are dropped here by the Contains check,
                        // keeping the first occurrence in order.
                        var newDirectoryFiles = new List<string>();
                        foreach (var item in this.DirectoryFiles)
                        {
                            try
                            {
                                if (App_Util.CheckFileExist(item))
                                {
                                    if (!newDirectoryFiles.Contains(item))
                                    {
                                        SysAuditCommand.ExecuteCommandReportTrace(this.GetType().FullName, string.Format("Action: {0} ; Purge Files: {1}", this.AssetEnum.ToString(), item));
                                        newDirectoryFiles.Add(item);
                                    }
                                }
                                else
                                    SysAuditCommand.ExecuteCommandReportTrace(this.GetType().FullName, string.Format("Unable to locate Asset {0}: {0}", item));

                            }
                            catch (Exception ex)
                            {
                                SysAuditCommand.ExecuteCommandReportTrace(this.GetType().FullName, ex.Message);
                                // An exception stops the whole loop, so the resulting list holds
                                // only files verified before the failure.
                                break;
                            }
                        }
                        this.DirectoryFiles = newDirectoryFiles;
                        SysAuditCommand.ExecuteCommand(this.GetType().FullName, dbSchema.DBName, AssetEnum.ToString(), string.Format("{0} - {1} Command.", Product_Name, "Files Verification"), AuditResult.COMPLETED);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the file and then its parent folder if that folder is now empty; a missing path
        /// does nothing.
        /// </summary>
        void DeleteFileANDDirectory(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);

                // Only the immediate parent is checked, and Directory.Delete here is
                // non-recursive, so higher empty folders stay.
                if (Directory.GetFileSystemEntries(Path.GetDirectoryName(path)).Count() == 0)
                    Directory.Delete(Path.GetDirectoryName(path));
            }
        }

        public void DeleteDirectoryFile()
        {
            foreach (var item in this.DirectoryFiles)
            {
                DeleteFileANDDirectory(item);
                // The completion audit is written for every listed path, including ones that were
                // already gone.
                SysAuditCommand.ExecuteCommand(this.GetType().FullName, dbSchema.DBName, AssetEnum.ToString(), string.Format("{0} - {1} Command.", item, "delete file"), AuditResult.COMPLETED);

            }
        }

        /// <summary>
        /// Runs the purge stored procedure matching AssetEnum for Product_Name, passing processNum
        /// through; failures are logged as errors and not rethrown.
        /// </summary>
        public void DeleteMission(int processNum)
        {
            SysAuditCommand.ExecuteCommand(this.GetType().FullName, dbSchema.DBName, AssetEnum.ToString(), string.Format("{0} - {1} Process - {2} .", Product_Name, "Purge",processNum), AuditResult.EXECUTE);

            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), dbSchema.Server, dbSchema.DBName, dbSchema.Username, dbSchema.Password);
            using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
            {
                try
                {
                    // Purges can outlast the default command timeout, so Global.SQLTimeout applies
                    // to the call below.
                    ctx.ObjectContext.CommandTimeout = Global.SQLTimeout;
                    if (AssetEnum == AssetEnum.Mission) ctx.ObjectContext.MC_spMissionPurge(Product_Name, processNum);
                    // An AssetEnum that is neither Mission nor TargetFolder runs no procedure,
                    // though the start audit above has already been written.
                    if (AssetEnum == AssetEnum.TargetFolder) ctx.ObjectContext.MC_spTargetFolderPurge(Product_Name, processNum);
                }
                catch (Exception ex)
                {
                    SysAuditCommand.ExecuteCommandReportError(this.GetType().FullName + this.AssetEnum.ToString(), ex.Message);
                }
            }
        }
    }
}
