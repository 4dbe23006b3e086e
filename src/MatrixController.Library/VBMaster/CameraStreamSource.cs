/*
 * Reads and writes camera stream source rows in a database chosen at run time. Each factory and
 * instance method fills the DCS_TESTEntities connection-string template with the DBSchema's
 * server, database name, user and password, then opens an ObjectContextManager for that string.
 * Instances from GetOne, GetList or CreateNew keep their DBSchema, so Save and Delete later reach
 * the same database. Save inserts or updates depending on whether Id is below 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;

namespace MatrixController.Library.VBMaster
{
    public class CameraStreamSource
    {
        [Serializable()]
        class Criteria
        {
            private DBSchema _Database;
            public DBSchema Database { get { return _Database; } set { _Database = value; } }
            public Criteria()
            {
            }
        }

        private string _Source;

        public string Source
        {
            get { return _Source; }
            set { _Source = value; }
        }

        private int _Id;

        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// Set only by the constructor that takes a DBSchema. Save and Delete build their
        /// connection string from it.
        /// </summary>
        private DBSchema dbConnection { get; set; }

        /// <summary>
        /// Looks up the row whose SourceId equals id. SingleOrDefault throws if more than one row
        /// has that id.
        /// </summary>
        public static CameraStreamSource GetOne(DBSchema db, int id)
        {
            CameraStreamSource vCamera = new CameraStreamSource(db);

            var connString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), db.Server, db.DBName, db.Username, db.Password);
            using (var manager = ObjectContextManager<DCS_TESTEntities>.GetManager(connString))
            {
                DataAccess.CameraStreamSource cameraStreamSource = manager.ObjectContext.CameraStreamSources
                    .Where(item => item.SourceId == id)
                    .SingleOrDefault();

                vCamera.Id = cameraStreamSource.SourceId;
                vCamera.Source = cameraStreamSource.StreamSource;
            }
            return vCamera;
        }

        /// <summary>
        /// Returns an unsaved instance with Id 0, so its first Save takes the insert path.
        /// </summary>
        public static CameraStreamSource CreateNew(DBSchema db)
        {
            return new CameraStreamSource(db);
        }

        /// <summary>
        /// Loads every row of the table into memory with ToList, then wraps each row in a new
        /// instance bound to the same DBSchema. An empty table gives an empty list.
        /// </summary>
        public static List<CameraStreamSource> GetList(DBSchema db)
        {
            List<CameraStreamSource> vCameraList = new List<CameraStreamSource>();

            var connString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), db.Server, db.DBName, db.Username, db.Password);
            using (var manager = ObjectContextManager<DCS_TESTEntities>.GetManager(connString))
            {
                var dt = manager.ObjectContext.CameraStreamSources.Select(item => item).ToList();
                foreach (var item in dt)
                {
                    CameraStreamSource vCamera = new CameraStreamSource(db);
                    vCamera.Source = item.StreamSource;
                    vCamera.Id = item.SourceId;
                    vCameraList.Add(vCamera);
                }
            }
            return vCameraList;
        }

        private CameraStreamSource(DBSchema db)
        {
            dbConnection = db;
        }

        private CameraStreamSource()
        {

        }

        public void Save()
        {
            var connString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), dbConnection.Server, dbConnection.DBName, dbConnection.Username, dbConnection.Password);
            using (var manager = ObjectContextManager<DCS_TESTEntities>.GetManager(connString))
            {
                // An Id below 1, such as the 0 of a new instance, means no row exists yet.
                // Otherwise the existing row with this Id is loaded and changed.
                if (Id < 1)
                {
                    DataAccess.CameraStreamSource cameraStreamSource = new DataAccess.CameraStreamSource();
                    cameraStreamSource.StreamSource = this.Source;
                    // Both branches write the same fixed StreamAddress and Active values, so only
                    // StreamSource comes from this object.
                    cameraStreamSource.StreamAddress = "1";
                    cameraStreamSource.Active = 1;
                    manager.ObjectContext.AddToCameraStreamSources(cameraStreamSource);
                }
                else
                {
                    DataAccess.CameraStreamSource cameraStreamSource = manager.ObjectContext.CameraStreamSources
                        .Where(item => item.SourceId == this.Id)
                        .SingleOrDefault();

                    cameraStreamSource.StreamAddress = "1";
                    cameraStreamSource.Active = 1;
                    cameraStreamSource.StreamSource = this.Source;
                }

                // SaveChanges is called once for both paths. It commits either the added entity or
                // the changes to the tracked one.
                manager.ObjectContext.SaveChanges();
            }
        }

        public void Delete()
        {
            var connString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), dbConnection.Server, dbConnection.DBName, dbConnection.Username, dbConnection.Password);
            using (var manager = ObjectContextManager<DCS_TESTEntities>.GetManager(connString))
            {
                // Finds the row by this instance's Id and marks it for deletion. The row is
                // removed from the database by the SaveChanges that follows.
                DataAccess.CameraStreamSource cameraStreamSource = manager.ObjectContext.CameraStreamSources
                    .Where(item => item.SourceId == this.Id)
                    .SingleOrDefault();

                manager.ObjectContext.DeleteObject(cameraStreamSource);
                manager.ObjectContext.SaveChanges();
            }
        }
    }
}
