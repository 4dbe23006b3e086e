/*
 * Imports component class definitions from an XML file into the ComponentClasses table. It inserts
 * new rows and overwrites existing ones matched by service name, then records the file's name in
 * the ImportConfig setting. CommandExecute runs the command through the CSLA data portal and
 * returns it, so callers read IsValid and ErrorMessage from the returned object. Any exception
 * raised while reading, parsing or saving is caught and reported through those two properties
 * rather than thrown. Rows saved before a failure stay saved, because SaveChanges runs once for
 * each XML node.
 */
namespace MatrixController.Library.PreloadData
{
    using System;
    using System.Linq;
    using Csla;

    [Serializable]
    public class PreloadDataCommand : Csla.CommandBase<PreloadDataCommand>
    {
        public string FileName { get; set; }
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }

        public static PreloadDataCommand CommandExecute(string fileName)
        {
            return DataPortal.Execute(new PreloadDataCommand()
            {
                FileName = fileName
            });
        }

        private PreloadDataCommand()
        {
            // IsValid starts true and is cleared only by the catch in DataPortal_Execute, so a run
            // that finishes without an exception reports success.
            IsValid = true;
            /* require use of factory methods */
        }

        protected override void DataPortal_Execute()
        {

            using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.BRALANIX_CONFIGEntities>.GetManager(
                Global.GETCONNECTION_STRING, false))
            {
                try
                {
                    var xmlDoc = new System.Xml.XmlDocument();
                    // With no resolver set, external entities and DTDs that the file refers to are
                    // not fetched while loading.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(System.IO.File.ReadAllText(FileName));

                    // The path is relative to the document node, so only Components elements under
                    // ComponentClass under a DASHBOARD root are read. A file with another root
                    // yields no nodes, and only the ImportConfig update runs.
                    var xmlComponentClasses =  xmlDoc.SelectNodes(@"DASHBOARD/ComponentClass/Components");

                    foreach(System.Xml.XmlNode node in xmlComponentClasses)
                    {
                        // The Name, Executable and DisplayName attributes are required. A node
                        // missing any of them throws NullReferenceException, the catch sets
                        // IsValid false, and every later node is skipped.
                        string componentClassName = node.Attributes["Name"].Value;
                        // SingleOrDefault throws if two existing rows share the service name, so
                        // duplicates already in the table stop the import at that node.
                        var componentClass = ctx.ObjectContext.ComponentClasses.Where(r => r.ComponentServiceName == componentClassName).SingleOrDefault();
                        // Without a ComponentServiceType attribute the service type defaults to
                        // ServiceType.None. When the attribute is present, its text must parse as
                        // a byte from 0 to 255, or the import stops.
                        byte? componentServiceType = (byte)Enums.ServiceType.None;
                        if(node.Attributes["ComponentServiceType"] != null)
                            componentServiceType = byte.Parse(node.Attributes["ComponentServiceType"].Value);

                        if (componentClass == null)
                        {
                            // A missing ComponentType attribute gives the new row
                            // ComponentType.WINSERVICE; otherwise the attribute text is parsed as
                            // a byte.
                            if (node.Attributes["ComponentType"] == null)
                                ctx.ObjectContext.ComponentClasses.AddObject(new MatrixController.DataAccess.ComponentClass()
                                {
                                    ComponentClassName = node.Attributes["Executable"].Value,
                                    ComponentClassDisplayName = node.Attributes["DisplayName"].Value,
                                    ComponentTypeID = (byte)Enums.ComponentType.WINSERVICE,
                                    ComponentServiceName = componentClassName,
                                    ComponentServiceType = componentServiceType,
                                });
                            else
                                ctx.ObjectContext.ComponentClasses.AddObject(new MatrixController.DataAccess.ComponentClass()
                                {
                                    ComponentClassName = node.Attributes["Executable"].Value,
                                    ComponentClassDisplayName = node.Attributes["DisplayName"].Value,
                                    ComponentTypeID = byte.Parse(node.Attributes["ComponentType"].Value),
                                    ComponentServiceName = componentClassName,
                                    ComponentServiceType = componentServiceType,
                                });
                        }
                        else
                        {

                            // An existing row has all four fields replaced, using the same
                            // WINSERVICE default as an insert, so re-importing a node without
                            // ComponentType resets a type that was stored earlier.
                            componentClass.ComponentTypeID = node.Attributes["ComponentType"] == null ? (byte)Enums.ComponentType.WINSERVICE : byte.Parse(node.Attributes["ComponentType"].Value);
                            componentClass.ComponentServiceType = componentServiceType;
                            componentClass.ComponentClassName = node.Attributes["Executable"].Value;
                            componentClass.ComponentClassDisplayName = node.Attributes["DisplayName"].Value;
                        }

                        // Saving once per node means that if the third node fails, the first two
                        // are already stored. A later Components node with the same Name is then
                        // found by the query above and updated instead of inserted twice.
                        ctx.ObjectContext.SaveChanges();

                    }

                    // The file name is recorded only after every node has been saved, so an import
                    // that fails is not added to ImportConfig.
                    SaveAppConfig();
                }
                catch (Exception ex)
                {
                    IsValid = false;
                    ErrorMessage = ex.Message;
                }

            }
        }

        /// <summary>
        /// ImportConfig is kept as a semicolon-separated list of file names without paths, and the
        /// current file is appended only if that exact name is not already listed. For example,
        /// "a.xml" plus "b.xml" becomes "a.xml;b.xml", while importing "a.xml" again leaves the
        /// value unchanged.
        /// </summary>
        private void SaveAppConfig()
        {
            
            bool IsNew = true;

            var fileName = System.IO.Path.GetFileName(FileName).Trim();

            var command = Library.AppConfig.AppConfigCommand.GetConfigCommand("ImportConfig");

            if (!string.IsNullOrEmpty(command.Value))
            {
                var itemList = command.Value.Split(';');
                if (itemList.Length > 0)
                {
                    if (itemList.Contains(fileName))
                    {
                        IsNew = false;
                    }
                }
            }

            

            if (IsNew)
            {
                // The separator is added only when a value already exists, so the first stored
                // file gives just its name with no leading semicolon.
                command.Value = string.Format("{0}{1}"
                    , string.IsNullOrEmpty(command.Value) ? "" : command.Value + ";"
                    , fileName);

                Library.AppConfig.AppConfigCommand.SaveConfigCommand(command);
            }
            
        }
    }
}
