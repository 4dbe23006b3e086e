/*
 * Synchronises the AppProcesses table with the processes on the local machine whose names contain
 * "vb". ExecuteProccess runs the command through the CSLA data portal. DataPortal_Execute looks up
 * the local server row and inserts a row for each matching process not yet recorded. It then
 * deletes each recorded row whose PID is no longer among the matching processes. Each insert and
 * each delete is saved on its own.
 */
using System;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Collections.Generic;
using MatrixController.Library.Enums;

namespace MatrixController.Library.Processes
{
    [Serializable]
    public class ProcessCommand : CommandBase<ProcessCommand>
    {
        private enum EnumProcessCommand
        {
            ExecuteProccess,
            TerminateProcess
        }

        private int AppProcess_Id { get; set; }

        public static void ExecuteProccess()
        {
            var cmd = new ProcessCommand();
            DataPortal.Execute(cmd);
        }

        private ProcessCommand()
        {
        }

        protected override void DataPortal_Execute()
        {
            // false tells CSLA that the string is a connection string rather than a configuration
            // name.
            using (var ctxManager = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                var server = Global.getLocalServer(ctxManager);

                // With no server row for this machine, nothing is read or changed.
                if (server != null)
                {
                    var runningProcesses = Process.GetProcesses();
                    var isRunningByPid = new Dictionary<int, bool>();

                    var filteredProcesses = ctxManager.ObjectContext.AppProcesses
                        .Where(r => r.ServerNameID == server.ServerNameID).ToList();


                    foreach (var item in filteredProcesses)
                    {
                        // Every recorded PID starts as not running; a PID recorded twice for this
                        // server makes Add throw.
                        isRunningByPid.Add(item.AppProcess_PID, false);
                    }


                    // The match is a case-insensitive substring test, so "VBWorker" and "myvbtool"
                    // both qualify.
                    var processEnum = runningProcesses.Where(i => i.ProcessName.ToLower().Contains("vb"));
                    foreach (var runningProcess in processEnum)
                    {
                        if (filteredProcesses.Where(i => i.AppProcess_PID == runningProcess.Id).Count() == 0)
                        {
                            var appProcess = new AppProcess();
                            appProcess.AppProcess_PID = runningProcess.Id;
                            appProcess.AppProcess_Name = runningProcess.ProcessName;
                            try
                            {
                                // Reading the main module can fail for some processes; the row is
                                // then added without a description or version.
                                appProcess.AppProcess_Description =
                                    runningProcess.Modules[0].FileVersionInfo.FileDescription;
                                appProcess.AppProcess_Version = runningProcess.Modules[0].FileVersionInfo.ProductVersion;
                            }
                            catch (Exception)
                            {
                            }

                            appProcess.ServerNameID = server.ServerNameID;
                            appProcess.AppProcess_IsDeleted = false;

                            ctxManager.ObjectContext.AppProcesses.AddObject(appProcess);
                            ctxManager.ObjectContext.SaveChanges();
                        }
                        else
                        {
                            // The PID is already a dictionary key, because it matched a recorded
                            // row.
                            isRunningByPid[runningProcess.Id] = true;
                        }
                    }


                    foreach (var item in filteredProcesses)
                    {
                        // Rows whose PIDs did not match a running "vb" process are deleted. A
                        // recorded PID that has since been reused by a process without "vb" in its
                        // name also counts as gone.
                        if (isRunningByPid[item.AppProcess_PID] == false)
                        {
                            ctxManager.ObjectContext.AppProcesses.DeleteObject(item);
                            ctxManager.ObjectContext.SaveChanges();
                        }
                    }
                }
            }
        }
    }
}
