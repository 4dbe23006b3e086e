/*
 * Fetches read-only log entries for a log viewer, either one entry by id or a filtered set from
 * the spGetSysLogger stored procedure. Each static factory fills a Criteria with preset row
 * counts, date rules and a FactoryMethod tag, then passes it to DataPortal_Fetch. A positive Id
 * queries SysLoggers directly. Otherwise LogWorker turns the criteria into comma-separated level,
 * application and server lists plus a date window, calls the procedure, and wraps each row as a
 * LogViewerInfo child. Notification mode then keeps only unread rows that are tied to a system.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Csla;
using Csla.Data;
using System.Data.Common;
using System.Data.SqlClient;

using MatrixController.Library.Schema;
using MatrixController.Library.Servers;
using MatrixController.Library.SystemObject;
using MatrixController.Library.Components;

using MatrixController.DataAccess;


namespace MatrixController.Library.SysLogger
{
    [Serializable]
    public class LogViewerList : ReadOnlyListBase<LogViewerList, LogViewerInfo>
    {
        /// <summary>
        /// IsValid and ErrorMessage start as true and empty in the constructor; nothing in this
        /// class changes them afterwards.
        /// </summary>
        private bool _isValid;
        private string _errorMessage;

        public bool IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        [Serializable()]
        public class Criteria
        {
            SystemObject.SystemObject _systemObject;
            int _id;
            /// <summary>
            /// Keys are the level names that RetreiveNLog reads. It indexes all six (DEBUG, ERROR,
            /// FATAL, INFO, WARN, TRACE) directly, so a replacement dictionary must contain each of
            /// them or a KeyNotFoundException follows.
            /// </summary>
            Dictionary<string, bool> _errorTypeParams;
            DateTime _dateFrom;
            DateTime _dateTo;
            bool _isFilterByDate;
            List<FilterApplication> _filterApplications;
            /// <summary>
            /// Maximum number of rows requested from the stored procedure; the factories use 1500
            /// for manual mode, 40 for auto mode and 200 for notifications.
            /// </summary>
            int _numCount;
            /// <summary>
            /// selID and selRange are forwarded unchanged to the procedure; the bool constructor
            /// defaults them to -1 and 10.
            /// </summary>
            int _selID;
            int _selRange;
            bool _isNotification;
            FactoryMethod _factoryMethodType;

            public MatrixController.Library.SystemObject.SystemObject SystemObject
            {
                get { return _systemObject; }
                set { _systemObject = value; }
            }

            public int Id
            {
                get { return _id; }
                set { _id = value; }
            }

            public Dictionary<string, bool> ErrorTypeParams
            {
                get { return _errorTypeParams; }
                set { _errorTypeParams = value; }
            }

            public DateTime DateFrom
            {
                get { return _dateFrom; }
                set { _dateFrom = value; }
            }

            public DateTime DateTo
            {
                get { return _dateTo; }
                set { _dateTo = value; }
            }

            public bool IsFilterByDate
            {
                get { return _isFilterByDate; }
                set { _isFilterByDate = value; }
            }

            public List<FilterApplication> FilterApplications
            {
                get { return _filterApplications; }
                set { _filterApplications = value; }
            }

            public int NumCount
            {
                get { return _numCount; }
                set { _numCount = value; }
            }
            public int selID
            {
                get { return _selID; }
                set { _selID = value; }
            }
            public int selRange
            {
                get { return _selRange; }
                set { _selRange = value; }
            }

            public bool IsNotification
            {
                get { return _isNotification; }
                // The setter is internal, so code outside this assembly can only choose
                // notification mode through the Criteria(bool) constructor.
                internal set { _isNotification = value; }
            }

            public FactoryMethod FactoryMethodType
            {
                get { return _factoryMethodType; }
                set { _factoryMethodType = value; }
            }

            /// <summary>
            /// Chains to the parameterless constructor first so FilterApplications is created, then
            /// presets the defaults. Object-initializer values in the factories run after this body
            /// and override them, including replacing the whole ErrorTypeParams dictionary.
            /// </summary>
            public Criteria(bool isNotification)
                : this()
            {
                selID = -1;
                selRange = 10;
                Id = -1;
                IsNotification = isNotification;

                ErrorTypeParams = new Dictionary<string, bool>();
                // Only notification criteria ask for ERROR by default and every other level starts
                // off. A non-notification criteria with untouched defaults therefore selects no
                // level, and RetreiveNLog returns an empty list.
                if (isNotification)
                    ErrorTypeParams.Add("ERROR", true);
                else
                    ErrorTypeParams.Add("ERROR", false);

                ErrorTypeParams.Add("DEBUG", false);
                ErrorTypeParams.Add("FATAL", false);
                ErrorTypeParams.Add("INFO", false);
                ErrorTypeParams.Add("WARN", false);
                ErrorTypeParams.Add("TRACE", false);


                IsFilterByDate = false;
            }

            /// <summary>
            /// Leaves ErrorTypeParams null and Id at zero. GetLogViewerById uses this constructor
            /// and relies on a positive Id so that the direct lookup branch is taken.
            /// </summary>
            public Criteria()
            {
                FilterApplications = new List<FilterApplication>();
            }

            /// <summary>
            /// Tags which factory built the criteria. RetreiveNLog treats Default and manual mode
            /// alike and switches to the unread-notification query for the third value, while
            /// LogWorker gives manual mode a wider default date window.
            /// </summary>
            public enum FactoryMethod
            {
                Default,
                GetLogViewerListAllManualMode,
                GetLogViewerListErrorDetectedMarkAsUnreadLinkWithSystem,
            }
        }

        public static LogViewerList GetLogViewerById(int id)
        {
            return DataPortal.Fetch<LogViewerList>(
                new Criteria
                {
                    Id = id,
                    FactoryMethodType = Criteria.FactoryMethod.Default
                });
        }



        /// <summary>
        /// NumCount is fixed at 1500 here. When isFilterByDate is false the given dates are ignored
        /// and LogWorker uses a window from four days back to two days ahead.
        /// </summary>
        public static LogViewerList GetLogViewerListAllManualMode(SystemObject.SystemObject systemObject, Dictionary<string, bool> errorTypeParams, DateTime dateFrom, DateTime dateTo, List<FilterApplication> filterApplications, bool isFilterByDate, int selId, int selRange)
        {
            return DataPortal.Fetch<LogViewerList>(
                new Criteria(false)
                {
                    ErrorTypeParams = errorTypeParams,
                    DateFrom = dateFrom,
                    DateTo = dateTo,
                    FilterApplications = filterApplications,
                    NumCount = 1500,
                    IsFilterByDate = isFilterByDate,
                    SystemObject = systemObject,
                    selID = selId,
                    selRange = selRange,
                    FactoryMethodType = Criteria.FactoryMethod.GetLogViewerListAllManualMode
                });
        }

        public static LogViewerList GetLogViewerListAllAutoMode(SystemObject.SystemObject systemObject, Dictionary<string, bool> errorTypeParams, List<FilterApplication> filterApplications, bool IsClear, DateTime dateTime)
        {
            // When IsClear is true, the date filter starts at dateTime and ends two days after
            // today. Otherwise no date filter is set, and LogWorker falls back to yesterday
            // through two days ahead. Both paths request at most 40 rows.
            if (IsClear)
            {
                return DataPortal.Fetch<LogViewerList>(
                    new Criteria(false)
                    {
                        ErrorTypeParams = errorTypeParams,
                        FilterApplications = filterApplications,
                        NumCount = 40,
                        IsFilterByDate = true,
                        DateFrom = dateTime,
                        DateTo = DateTime.Now.Date.AddDays(2),
                        SystemObject = systemObject,
                        FactoryMethodType = Criteria.FactoryMethod.Default
                    });
            }
            else
            {
                return DataPortal.Fetch<LogViewerList>(
                    new Criteria(false)
                    {
                        ErrorTypeParams = errorTypeParams,
                        FilterApplications = filterApplications,
                        NumCount = 40,
                        IsFilterByDate = false,
                        SystemObject = systemObject,
                        FactoryMethodType = Criteria.FactoryMethod.Default
                    });
            }
        }

        /// <summary>
        /// No SystemObject or filter applications are set. The notification branch of RetreiveNLog
        /// works without them because it passes fixed -1 values for the servers and the error-log
        /// database.
        /// </summary>
        public static LogViewerList GetLogViewerListErrorDetectedMarkAsUnreadLinkWithSystem()
        {
            return DataPortal.Fetch<LogViewerList>(
                new Criteria(true)
                {
                    NumCount = 200,
                    IsFilterByDate = false,
                    FactoryMethodType = Criteria.FactoryMethod.GetLogViewerListErrorDetectedMarkAsUnreadLinkWithSystem
                });
        }

        private LogViewerList()
        {
            // require use of factory methods
            IsValid = true;
            ErrorMessage = string.Empty;
        }

        private void DataPortal_Fetch(Criteria criteria)
        {
            RaiseListChangedEvents = false;
            
            // Id is -1 from the bool constructor and is set explicitly only by GetLogViewerById,
            // so every list factory falls through to LogWorker.
            if (criteria.Id > 0)
            {
                // Case 1: Fetch for selected Log
                 using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                 {
                     List<DataAccess.SysLogger> logs = ctx.ObjectContext.SysLoggers.Where(r => r.SysLogger_Id == criteria.Id).ToList();
                     foreach (var log in logs)                        
                         Add(DataPortal.FetchChild<LogViewerInfo>(log));
                 }
            }
           
            else
            {
                // Case 2: Fetch store Procedure
                LogWorker logWorker = new LogWorker(criteria);
                // AddRange runs while list-changed events are still off, so the whole result is
                // added without per-item notifications.
                AddRange(logWorker.RetreiveNLog());
            }           
            RaiseListChangedEvents = true;
        }

        #region LogWorker

        /// <summary>
        /// Holds one Criteria and a date window fixed at construction; calling RetreiveNLog later
        /// does not change that window.
        /// </summary>
        public class LogWorker
        {
            Criteria criteria;
            List<LogViewerInfo> objList;
            DateTime dateTo;
            DateTime dateFrom;

            public LogWorker(Criteria crit)
            {
                objList = new List<LogViewerInfo>();
                criteria = crit;
                // With today as day D, manual mode without a date filter uses D-4 to D+2, and
                // other modes without a date filter use D-1 to D+2. When IsFilterByDate is set,
                // the criteria dates are used as given in either case.
                if (crit.FactoryMethodType == Criteria.FactoryMethod.GetLogViewerListAllManualMode && !criteria.IsFilterByDate)
                {
                    dateTo = DateTime.Now.Date.AddDays(2);
                    dateFrom = DateTime.Now.Date.Date.AddDays(-4);
                }                    
                else
                {
                    dateTo = !criteria.IsFilterByDate ? DateTime.Now.Date.AddDays(2) : criteria.DateTo;
                    dateFrom = !criteria.IsFilterByDate ? DateTime.Now.Date.Date.AddDays(-1) : criteria.DateFrom;                    
                }
                 
            }

            public List<LogViewerInfo> RetreiveNLog()
            {
                List<LogViewerInfo> logs = new List<LogViewerInfo>();

                string levels = string.Empty;
                string servers = string.Empty;
                string applications = string.Empty;
                bool isErrorType = false;
                
                // Each selected level is appended as ",'NAME'" in this fixed order. For ERROR and
                // WARN the string becomes ",'ERROR','WARN'", and the leading comma is cut below to
                // give "'ERROR','WARN'".
                levels += criteria.ErrorTypeParams["DEBUG"] ? ",'DEBUG'" : string.Empty;
                levels += criteria.ErrorTypeParams["ERROR"] ? ",'ERROR'" : string.Empty;
                levels += criteria.ErrorTypeParams["FATAL"] ? ",'FATAL'" : string.Empty;
                levels += criteria.ErrorTypeParams["WARN"] ? ",'WARN'" : string.Empty;
                levels += criteria.ErrorTypeParams["INFO"] ? ",'INFO'" : string.Empty;
                levels += criteria.ErrorTypeParams["TRACE"] ? ",'TRACE'" : string.Empty;
                               
                // With no level selected, the method returns before opening a database context.
                if (string.IsNullOrEmpty(levels))
                    return logs; //empty...

                levels = levels.Substring(1);

                try
                {
                    using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                    {
                        List<int> serversList = new List<int>();
                        if (criteria.FilterApplications != null)
                        {
                            #region Get

                            // Only checked applications count. Their class names are collected
                            // into a quoted list, and each distinct Server_ID is added once,
                            // tracked through serversList. For checked apps on servers 3, 3 and 7,
                            // servers grows to ",3" and then ",3,7", and becomes "3,7" after
                            // trimming.
                            foreach (FilterApplication app in criteria.FilterApplications)
                            {
                                if (app.Is_Checked)
                                {
                                    foreach (string className in app.ComponentClassNames)
                                    {
                                        // The "Error Log" entry is not sent as an application
                                        // name; instead it switches on reading the system's
                                        // error-log database below.
                                        if (className == "Error Log")
                                            isErrorType = true;

                                        else
                                            applications = string.Format("{0},'{1}'", applications, className);
                                    }

                                    if (!serversList.Contains(app.Server_ID))
                                    {
                                        serversList.Add(app.Server_ID);
                                        servers = string.Format("{0},{1}", servers, app.Server_ID);
                                    }
                                }
                            }
                            #endregion                            
                        }

                        if (!string.IsNullOrEmpty(applications))
                            applications = applications.Substring(1);

                        if (!string.IsNullOrEmpty(servers))
                            servers = servers.Substring(1);

                        //procedure call for logs                       

                        #region Get (SysLoggers)
                        if (criteria.FactoryMethodType == Criteria.FactoryMethod.Default || criteria.FactoryMethodType == Criteria.FactoryMethod.GetLogViewerListAllManualMode)
                        {
                            // An empty server list is sent as null. When isErrorType is set,
                            // criteria.SystemObject must be non-null because its System_ErrorLogDB
                            // is read; otherwise -1 is passed.
                            var result = ctx.ObjectContext.spGetSysLogger(string.IsNullOrEmpty(servers) ? null : servers,
                                criteria.selID,
                                criteria.selRange,
                                criteria.NumCount,
                                isErrorType ? criteria.SystemObject.System_ErrorLogDB : -1,
                                levels,
                                applications,
                                dateFrom,
                                dateTo,
                                criteria.IsNotification);

                            foreach (DataAccess.SysLogger log in result)
                            {
                                logs.Add(DataPortal.FetchChild<LogViewerInfo>(log, false));
                            }
                        }
                        else
                        {
                            // Notification mode passes a literal "-1" server list and -1 for the
                            // error-log database, so it does not depend on FilterApplications or
                            // SystemObject.
                            var result = ctx.ObjectContext.spGetSysLogger("-1",
                                criteria.selID,
                                criteria.selRange,
                                criteria.NumCount,
                                -1,
                                levels,
                                applications,
                                dateFrom,
                                dateTo,
                                criteria.IsNotification);

                            List<LogViewerInfo> logList = new List<LogViewerInfo>();
                            foreach (DataAccess.SysLogger log in result)
                            {
                                // Rows already marked read are dropped after the procedure
                                // returns, so fewer than NumCount entries can come back.
                                if (log.SysLogger_MarkRead == false)
                                    logList.Add(DataPortal.FetchChild<LogViewerInfo>(log, true));
                            }

                            // Only entries linked to a system, meaning System_ID greater than
                            // zero, reach the result.
                            foreach (LogViewerInfo si in logList.Where(i => i.System_ID > 0))
                            {
                                logs.Add(si);
                            }
                        }
                        #endregion
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                return logs;
            }
        }
            #endregion
    }
}
