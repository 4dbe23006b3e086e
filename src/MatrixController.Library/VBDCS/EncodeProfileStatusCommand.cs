/*
 * Rebuilds, clears or updates the per-encode-profile status rows (streaming and image flags) in
 * the EncodeProfileStatus table. Each static factory builds a private instance that carries the
 * connection string from configuration["VBMaster"] and one FactoryMethod value. DataPortal.Execute
 * then runs DataPortal_Execute, which switches on that value. Connect deletes every status row and
 * recreates one per EncodeProfile with both flags false, Close only deletes, and the two Set
 * operations change flags on existing rows. The Set operations only affect profiles that already
 * have a row, normally one created by ConnectChannelStatus.
 */
using System;
using System.Security.Principal;
using System.ServiceModel;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Data.SqlClient;

namespace MatrixController.Library.VBDCS
{
    [Serializable()]
    public class EncodeProfileStatusCommand : CommandBase<EncodeProfileStatusCommand>
    {
        #region Factory Methods
        
        /// <summary>
        /// Private so that instances come only from the static factories below, which fill the
        /// private properties through object initializers.
        /// </summary>
        private EncodeProfileStatusCommand():base() {/*Required by Criteria*/}

        /// <summary>
        /// Selects the branch DataPortal_Execute runs; each factory sets exactly one of these
        /// values.
        /// </summary>
        public enum FactoryMethod
        {
            ConnectChannelStatus,
            CloseChannelStatus,            
            SetStreamingStatusCommand,
            SetImageStatusCommand
        }

        /// <summary>
        /// Raw SQL connection string taken from configuration["VBMaster"]; DataPortal_Execute takes
        /// it apart into server, database, user and password.
        /// </summary>
        private string _strConnectString;
        private FactoryMethod _selectedFactoryMethod;
        private Dictionary<int, bool> _dicStreamingStatus; //key:EncodeProfile_Id, value: Streaming Status
        private Dictionary<int, bool> _dicImageStatus; //key:EncodeProfile_Id, value: Image Status
        

        private string ConnectString { get { return _strConnectString; } set { _strConnectString = value; } }
        /// <summary>
        /// Set only by SetStreamingStatusCommand; the other operations leave it null and never read
        /// it.
        /// </summary>
        private Dictionary<int, bool> StreamingStatus { get { return _dicStreamingStatus; } set { _dicStreamingStatus = value; } }
        private Dictionary<int, bool> ImageStatus { get { return _dicImageStatus; } set { _dicImageStatus = value; } }
        private FactoryMethod FactoryMethodProperty { get { return _selectedFactoryMethod; } set { _selectedFactoryMethod = value; } }


        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException if configuration has no "VBMaster"
        /// key, before any database work starts.
        /// </summary>
        public static EncodeProfileStatusCommand ConnectChannelStatus(Dictionary<string, string> configuration)
        {
            return DataPortal.Execute<EncodeProfileStatusCommand>(new EncodeProfileStatusCommand
            {
                ConnectString = configuration["VBMaster"], FactoryMethodProperty = FactoryMethod.ConnectChannelStatus
            });
        }

        public static EncodeProfileStatusCommand CloseChannelStatus(Dictionary<string, string> configuration)
        {
            return DataPortal.Execute<EncodeProfileStatusCommand>(new EncodeProfileStatusCommand
            {
                ConnectString = configuration["VBMaster"],
                FactoryMethodProperty = FactoryMethod.CloseChannelStatus
            });
        }
 
        /// <summary>
        /// Sets the streaming flag of each listed profile, e.g. {5:true, 9:false} with a row only
        /// for profile 5 sets row 5 IsStreaming to true, skips 9 and saves once.
        /// </summary>
        public static EncodeProfileStatusCommand SetStreamingStatusCommand(Dictionary<string, string> configuration, Dictionary<int, bool> streamingStatus)
        {
            return DataPortal.Execute<EncodeProfileStatusCommand>(new EncodeProfileStatusCommand
            {
                ConnectString = configuration["VBMaster"],
                StreamingStatus = streamingStatus,
                FactoryMethodProperty = FactoryMethod.SetStreamingStatusCommand
            });
        }

        public static EncodeProfileStatusCommand SetImageStatusCommand(Dictionary<string, string> configuration, Dictionary<int, bool> imageStatus)
        {
            return DataPortal.Execute<EncodeProfileStatusCommand>(new EncodeProfileStatusCommand
            {
                ConnectString = configuration["VBMaster"],
                ImageStatus = imageStatus,
                FactoryMethodProperty = FactoryMethod.SetImageStatusCommand
            });
        }

        

        #endregion

        #region Server-side methods
        protected override void DataPortal_Execute()
        {
            // The template from Global.GetConnectionString receives DataSource, InitialCatalog,
            // UserID and Password as placeholders {0} to {3}, in that order.
            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(ConnectString);
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"),
                                                            sqlBuilder.DataSource, sqlBuilder.InitialCatalog,
                                                            sqlBuilder.UserID, sqlBuilder.Password);

            try
            {
                // The context is disposed when the using block ends, after whichever branch ran
                // has called SaveChanges.
                using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                {
                    //when multiple services start at the very beginning, they try to clear and reset when it is not needed. the error goes on to the service, which should handle this.
                    
                    List<DataAccess.EncodeProfileStatu> allEncodeProfileStatusInDB = null;

                    switch (FactoryMethodProperty)
                    {
                        case FactoryMethod.ConnectChannelStatus:

                            // The old rows are deleted and saved in their own SaveChanges before
                            // the new rows are added. If the second save fails, the table is left
                            // empty.
                            allEncodeProfileStatusInDB = (from r in ctx.ObjectContext.EncodeProfileStatus select r).ToList();
                            foreach (var item in allEncodeProfileStatusInDB)
                            {
                                ctx.ObjectContext.EncodeProfileStatus.DeleteObject(item);
                            }
                            ctx.ObjectContext.SaveChanges();

                            var allEncodeProfile = (from r in ctx.ObjectContext.EncodeProfiles select r).ToList();
                            foreach (var item in allEncodeProfile)
                            {
                                // Every new row starts with streaming and image both false; the
                                // Set commands change them later.
                                var profileStatus = new DataAccess.EncodeProfileStatu();
                                profileStatus.EncodeProfile_Id = item.ID;
                                profileStatus.EncodeProfileStatus_IsImageEnable = false;
                                profileStatus.EncodeProfileStatus_IsStreaming = false;
                                ctx.ObjectContext.AddToEncodeProfileStatus(profileStatus);
                            }

                            ctx.ObjectContext.SaveChanges();

                            break;

                        case FactoryMethod.SetStreamingStatusCommand:
                            // A null StreamingStatus makes this foreach throw
                            // NullReferenceException; an empty dictionary changes nothing but
                            // still calls SaveChanges.
                            foreach (var item in StreamingStatus)
                            {
                                //if duplicate key is found, throws exception.  SingleOrDefault throws exception when key is duplicated!~
                                var record = (from r in ctx.ObjectContext.EncodeProfileStatus
                                              where r.EncodeProfile_Id == item.Key
                                              select r).SingleOrDefault();

                                // Profile IDs with no status row are skipped without error.
                                if (record != null)
                                    record.EncodeProfileStatus_IsStreaming = item.Value;
                            }

                            // A single SaveChanges commits all the flag changes made in the loop.
                            ctx.ObjectContext.SaveChanges();
                            break;

                        case FactoryMethod.SetImageStatusCommand:
                            foreach (var item in ImageStatus)
                            {
                                //if duplicate key is found, throws exception.  SingleOrDefault throws exception when key is duplicated!~
                                var record = (from r in ctx.ObjectContext.EncodeProfileStatus
                                              where r.EncodeProfile_Id == item.Key
                                              select r).SingleOrDefault();

                                if (record != null)
                                    record.EncodeProfileStatus_IsImageEnable = item.Value;

                            }

                            ctx.ObjectContext.SaveChanges();
                            break;

                        // Deletes every status row without recreating any, so the table stays
                        // empty until ConnectChannelStatus runs again.
                        case FactoryMethod.CloseChannelStatus:
                            allEncodeProfileStatusInDB = (from r in ctx.ObjectContext.EncodeProfileStatus select r).ToList();
                            foreach (var item in allEncodeProfileStatusInDB)
                            {
                                ctx.ObjectContext.EncodeProfileStatus.DeleteObject(item);
                            }
                            ctx.ObjectContext.SaveChanges();

                            break;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
    }
}
