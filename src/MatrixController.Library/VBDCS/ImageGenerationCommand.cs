/*
 * Records generated image files per channel in a separate database and trims a channel's older
 * records. Each static factory reads the "VBMaster" connection string from the configuration, tags
 * the command as insert or remove, and runs it through the data portal. DataPortal_Execute builds
 * the target connection string from it and performs the tagged action.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System;

namespace MatrixController.Library.VBDCS
{
    [Serializable]
    public class ImageGenerationCommand : CommandBase<ImageGenerationCommand>
    {
        /// <summary>
        /// RemoveCommand is the first member and therefore the field's default value; both
        /// factories set the tag explicitly.
        /// </summary>
        private enum FactoryType{
            RemoveCommand,
            InsertCommand
        }

        #region Business Methods

        int _channelId;
        string _imageFileName;

        FactoryType _factoryType;
        string _connectString;

        public int ChannelId
        {
            get { return _channelId; }
            set { _channelId = value; }
        }
        public string ImageFileName
        {
            get { return _imageFileName; }
            set { _imageFileName = value; }
        }

        private string ConnectString
        {
            get { return _connectString; }
            set { _connectString = value; }
        }
        private FactoryType FactoryTypeProperty
        {
            get { return _factoryType; }
            set { _factoryType = value; }
        }
        #endregion

        #region Factory Methods

        /// <summary>
        /// configuration must contain the "VBMaster" key; otherwise the indexer throws
        /// KeyNotFoundException before the data portal is called.
        /// </summary>
        public static ImageGenerationCommand InsertCommand(Dictionary<string,string> configuration, int channelId, string imageFileName)
        {
            return DataPortal.Execute(
                new ImageGenerationCommand()
                {
                    ConnectString = configuration["VBMaster"],
                    ChannelId = channelId,
                    ImageFileName = imageFileName,
                    FactoryTypeProperty = FactoryType.InsertCommand
                });
        }

        public static ImageGenerationCommand RemoveCommand(Dictionary<string, string> configuration, int channelId)
        {
            return DataPortal.Execute(
                new ImageGenerationCommand()
                {
                    ConnectString = configuration["VBMaster"],
                    ChannelId = channelId,
                    FactoryTypeProperty = FactoryType.RemoveCommand
                });
        }

        
        private ImageGenerationCommand()
        { /* require use of factory methods */ }
        #endregion

        #region Data Access

        /// <summary>
        /// Called when the [static Execute command] is called by a client program.  The Execute method calls DataPortal_Execute.
        /// </summary>
        protected override void DataPortal_Execute()
        {

            // The server, database, user and password are taken from the VBMaster string and
            // placed into the stored "DCS_TESTEntities" template as format arguments {0} to {3},
            // in that order. The target database is thus reached with the VBMaster location and
            // credentials.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConnectString);
            
            string connection = Global.GetConnectionString("DCS_TESTEntities");
            
            string conn = string.Format(
                connection,
                builder.DataSource,
                builder.InitialCatalog,
                builder.UserID,
                builder.Password);
            try
            {
                using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(conn, false))
                {
                    if (FactoryTypeProperty == FactoryType.InsertCommand)
                    {
                        ImageGeneration imageGeneration = new ImageGeneration();
                        imageGeneration.ChannelId = ChannelId;
                        imageGeneration.ImageFileName = ImageFileName;
                        // The creation time comes from the database server clock via getdate()
                        // rather than the local clock, so the CrDate ordering in the removal query
                        // compares timestamps from a single source.
                        imageGeneration.CrDate = ctx.ObjectContext.ExecuteStoreQuery<DateTime>("select getdate()").First();
                        ctx.ObjectContext.ImageGenerations.AddObject(imageGeneration);
                        ctx.ObjectContext.SaveChanges();
                    }
                    else
                    {
                        // Keeps the 40 newest rows of the channel by CrDate and deletes the rest
                        // of that channel. With 45 rows for a channel the 5 oldest are removed,
                        // and with 40 or fewer nothing is removed. Both uses of {0} are bound as a
                        // parameter to ChannelId.
                        ctx.ObjectContext.ExecuteStoreCommand("DELETE FROM ImageGeneration WHERE Id NOT IN (SELECT TOP 40 Id FROM ImageGeneration WHERE ChannelId = {0} ORDER BY CrDate DESC) AND ChannelId = {0}", ChannelId);
                    }
                }
            }
            catch (Exception)
            { throw; }
        }
        #endregion

    }
}
