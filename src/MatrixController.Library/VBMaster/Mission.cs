/*
 * A child business object holding a product or mission name and the database schema it was read
 * from, with FactoryType recording which kind of source filled it. Instances are built through the
 * child fetch overloads. The target-folder overload takes the isci value from an
 * up_Geo_TF_Simple_Result and delegates to the name-only overload. Each fetch path ends in
 * MarkOld, so the object reports itself as existing data rather than new. The update, insert and
 * delete handlers do nothing, so saving a Mission writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Csla;
using MatrixController.DataAccess;

namespace MatrixController.Library.VBMaster
{
    [Serializable()]
    public class Mission : BusinessBase<Mission>
    {
        [Serializable()]
        public enum FactoryTypeEnum
        {
            Mission,
            TargetFolder
        }

        #region "private variables"

        private string _missionName;
        private DateTime? _missionStartDate;
        private long? _missionTotalSegments;
        private DBSchema _missionDBSchema;
        private FactoryTypeEnum _factoryType;
        private List<string> _listOfFiles;

        #endregion
        #region "public properties"

        public string Channel_ProductName
        {
            get { return _missionName; }
            set { _missionName = value; }
        }

        public DateTime? Channel_MissionStartDate
        {
            get { return _missionStartDate; }
            set { _missionStartDate = value; }
        }

        public long? Channel_TotalSegments
        {
            get { return _missionTotalSegments; }
            set { _missionTotalSegments = value; }
        }

        public DBSchema System_Database
        {
            get { return _missionDBSchema; }
            set { _missionDBSchema = value; }
        }

        /// <summary>
        /// Mission is the enum's first value and so the default, which is what the name-only fetch
        /// leaves in place.
        /// </summary>
        public FactoryTypeEnum FactoryType
        {
            get { return _factoryType; }
            set { _factoryType = value; }
        }

        public List<string> DirectoryFiles
        {
            get { return _listOfFiles; }
            set { _listOfFiles = value; }
        }

        #endregion

        public static Mission GetChannel(int id)
        {
            return DataPortal.Fetch<Mission>(id); 
        }

        /// <summary>
        /// Marking as child here means every instance, whichever way it is created, is a child
        /// object.
        /// </summary>
        private Mission()
        { MarkAsChild(); }


        #region "Child - Create, Fetch, Update, Insert, and Delete"
        private void Child_Create()
        {
            BusinessRules.CheckRules();
        }

        private void Child_Fetch(string mission, DBSchema db)
        {
            Channel_ProductName = mission;
            System_Database = db;
            // Without MarkOld the object would stay marked new after being loaded from data.
            MarkOld();
        }

        private void Child_Fetch(up_Geo_TF_Simple_Result result, DBSchema db)
        {
            // Set before delegating, because the name-only overload does not touch FactoryType and
            // so keeps TargetFolder.
            FactoryType = FactoryTypeEnum.TargetFolder;            
            Child_Fetch(result.isci, db); 
        }

        private void Child_Fetch(string mission, DateTime? missionStartDate, long? totalSegments, DBSchema db)
        {     
                    FactoryType = FactoryTypeEnum.Mission;                                             
                    Channel_ProductName = mission;
                    Channel_MissionStartDate = missionStartDate;
                    Channel_TotalSegments = totalSegments;
                    System_Database = db;
                    MarkOld();            
        }

        /// <summary>
        /// Saves through these handlers leave the database untouched.
        /// </summary>
        private void Child_Update() { }

        private void Child_Insert() { }

        private void Child_DeleteSelf() { }

        #endregion 
    }
}
