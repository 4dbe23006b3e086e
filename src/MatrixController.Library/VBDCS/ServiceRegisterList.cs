/*
 * Loads a read-only list of ServiceRegisterInfo children, one per service index from zero up to
 * the configured "TotalNumberOfServicesInTheSystem". Along the way it recomputes static values
 * shared across the process. GetServiceRegisterListAll wraps the configuration in a Criteria, and
 * DataPortal.Fetch passes that Criteria to DataPortal_Fetch. That method first computes
 * NumberOfTelemetryPerInbound from the KLV sources and the configured service types. It then
 * resets the five per-type counts to zero before fetching the children. Because these fields are
 * static, each fetch overwrites the values every caller sees.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.ServiceModel;
using System.Security.Principal;
using System.Data.SqlClient;
using Csla;
using Csla.Data;

namespace MatrixController.Library.VBDCS
{
    [Serializable()]
    public class ServiceRegisterList : ReadOnlyListBase<ServiceRegisterList, ServiceRegisterInfo>
    {
        #region Data Access

        [Serializable]
        private class Criteria
        {
            private Dictionary<string, string> _dicConfiguration;

            public Dictionary<string, string> DictionaryConfiguration
            {
                get { return this._dicConfiguration; }
                set { this._dicConfiguration = value; }
            }

        }

        /// <summary>
        /// Static and shared by all callers; DataPortal_Fetch sets each to zero before adding
        /// children.
        /// </summary>
        public static int RestreamersServiceCount = 0;
        public static int TranscodeCaptureServiceCount = 0;
        public static int TelemetryServiceCount = 0;
        public static int RawCaptureServiceCount = 0;
        public static int PGServiceCount = 0;

        /// <summary>
        /// Inbound service count divided by the inbound KLV source count, rounded up; zero when
        /// there are no such sources.
        /// </summary>
        public static int NumberOfTelemetryPerInbound = 0;

        public static ServiceRegisterList GetServiceRegisterListAll(Dictionary<string, string> configuration)
        {
            return DataPortal.Fetch<ServiceRegisterList>(new Criteria
            {
                DictionaryConfiguration = configuration
            });
        }        

        private ServiceRegisterList() { /* Require use of factory methods */ }

        /// <summary>
        /// Returns an empty string for a missing key instead of throwing; for the total-services
        /// key, that empty string makes int.Parse throw FormatException.
        /// </summary>
        private static string ReadNewParameter(Dictionary<string, string> dicParams, string key)
        {
            if (dicParams.ContainsKey(key))
                return dicParams[key];
            else
                return string.Empty;
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // Stops change notifications while children are added in bulk; they are turned back on
            // after the last Add.
            this.RaiseListChangedEvents = false;

            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(crit.DictionaryConfiguration["VBMaster"]);
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"),
                                                            sqlBuilder.DataSource, sqlBuilder.InitialCatalog,
                                                            sqlBuilder.UserID, sqlBuilder.Password);

            // Calculate the number of telemetry per inbound based on inboundtelemetry and number of profile(inbound)
            NumberOfTelemetryPerInbound = 0;
            try
            {
                using (var ctx = ObjectContextManager<DataAccess.DCS_TESTEntities>.GetManager(connectionString, false))
                {
                    // Counts KLV sources whose lowercased KlvType equals the INBOUND_OUTBOUND
                    // constant, and each such source counts as one inbound profile.
                    var listKLV = (from r in ctx.ObjectContext.KLVStreamSources
                                   where r.KlvType.ToLower() == global::VBDCS.Global.OutboundKLVType.INBOUND_OUTBOUND
                                   select r).ToList();

                    int nTotalInboundProfiles = listKLV.Count();

                    int nTotalInboundTelemetry = 0;
                    // Every configuration key containing "ServiceType_" counts as a service entry,
                    // and int.Parse throws FormatException on a non-numeric value.
                    var listOurServiceTypes = from i in crit.DictionaryConfiguration
                                             where i.Key.Contains("ServiceType_")
                                             select i;
                    foreach (var item in listOurServiceTypes)
                    {
                        if (int.Parse(item.Value) == (int)global::VBDCS.Global.ServiceType.Inbound)
                            nTotalInboundTelemetry++;
                    }

                    if (nTotalInboundProfiles > 0)
                    {
                        // Integer division plus one when there is a remainder gives a ceiling,
                        // e.g. 7 inbound services and 3 profiles give 7/3 = 2, remainder 1, so 3.
                        NumberOfTelemetryPerInbound = nTotalInboundTelemetry / nTotalInboundProfiles;
                        if (nTotalInboundTelemetry % nTotalInboundProfiles > 0)
                            NumberOfTelemetryPerInbound++;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
                    
            int nTotalServicesInSystem = int.Parse(ReadNewParameter(crit.DictionaryConfiguration, "TotalNumberOfServicesInTheSystem"));

            RestreamersServiceCount = 0;
            TranscodeCaptureServiceCount = 0;
            TelemetryServiceCount = 0;
            RawCaptureServiceCount = 0;
            PGServiceCount = 0;

            // Each child gets the whole configuration plus its index; a total of zero or less adds
            // no children.
            for (int id = 0; id < nTotalServicesInSystem; id++)
                Add(DataPortal.FetchChild<ServiceRegisterInfo>(crit.DictionaryConfiguration, id));

            this.RaiseListChangedEvents = true;
        }


        /// <summary>
        /// One line per child, numbered from 1, e.g. "List 1: " followed by that child's ToString
        /// text.
        /// </summary>
        public override string ToString()
        {
            var strBlder = new System.Text.StringBuilder();

            int i = 1;
            foreach (ServiceRegisterInfo info in this)
            {
                strBlder.AppendLine(String.Format("List {0}: {1}", i, info));
                i++;
            }

            return strBlder.ToString();

        }

        #endregion
    }
}
