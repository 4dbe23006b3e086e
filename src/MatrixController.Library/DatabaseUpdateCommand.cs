/*
 * Brings a database's stored application version in line with the running assembly, and runs the
 * schema script when the database has no version or an older one. The static ExecuteCommand hands
 * the schema details to the CSLA data portal, which calls DataPortal_Execute. That method builds a
 * connection string from those details and reads the version row from SystemSettings. It then
 * inserts or updates the row before calling DatabaseManager.ExecuteGalsaVoScript.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using MatrixController.Library.VBMaster;
using System.Reflection;

namespace MatrixController.Library
{
    [Serializable]
    public class DatabaseUpdateCommand : CommandBase<DatabaseUpdateCommand>
    {


        private DBSchema dbSchema { get; set; }

        public static DatabaseUpdateCommand ExecuteCommand(DBSchema db)
        {
            return DataPortal.Execute(new DatabaseUpdateCommand { dbSchema = db });
        }

        private DatabaseUpdateCommand()
        {
        }

        protected override void DataPortal_Execute()
        {

            var constr = Global.GetConnectionString("DCS_TESTEntities");
            // The configured string is a format template whose four placeholders take server,
            // database name, user and password, in that order.
            var con = string.Format(constr, dbSchema.Server, dbSchema.DBName, dbSchema.Username, dbSchema.Password);

            var ctxManager = new DCS_TESTEntities(con);
            var version = string.Empty;

            try
            {
                    try
                    {
                        version = ctxManager.ExecuteStoreQuery<string>("SELECT SettingDetail FROM [SystemSettings] WHERE [SettingName] = {0}", "MatrixControllerVersion").SingleOrDefault();
                    }
                    catch (Exception)
                    {
                        // If reading the version fails, the row is removed and version stays
                        // empty, so the insert branch below recreates the row and runs the script.
                        ctxManager.ExecuteStoreCommand("DELETE FROM [SystemSettings] WHERE [SettingName] = {0}", "MatrixControllerVersion");
                    }
           
                    if (string.IsNullOrEmpty(version))
                    {
                           ctxManager.ExecuteStoreCommand("INSERT INTO [dbo].[SystemSettings] (SettingName,SettingDetail,Active) VALUES({0},{1},1)", "MatrixControllerVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                          DatabaseManager.ExecuteGalsaVoScript(con);
                    }
                    else
                    {
                        var versionnumber = Version.Parse(version);
                        var appversion = Assembly.GetExecutingAssembly().GetName().Version;
                        if (versionnumber.CompareTo(appversion) < 0)
                        {
                            ctxManager.ExecuteStoreCommand("UPDATE [dbo].[SystemSettings] SET SettingDetail  = {0} WHERE SettingName = {1}", Assembly.GetExecutingAssembly().GetName().Version.ToString(), "MatrixControllerVersion");
                            DatabaseManager.ExecuteGalsaVoScript(con);
                        }
                    }


            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the context is released even when the
                // script or the parse throws.
                ctxManager.Dispose();
            }


        }


    }
}
