namespace MatrixController.Library.Schema
{
    /// <summary>
    /// Plain settings holder with no validation. Every property starts null and keeps the value
    /// exactly as assigned. It carries no [Serializable] attribute, so binary serialization of an
    /// instance fails.
    /// </summary>
    public class VBMasterSysConfig
    {
        /// <summary>
        /// Stored as given, with no check that it is a valid IP.
        /// </summary>
        private string _restreamPreprocessingPartialBaseIP;
        /// <summary>
        /// IP Address
        /// </summary>
        public string RestreamPreprocessingPartialBaseIP { get { return _restreamPreprocessingPartialBaseIP; } set { _restreamPreprocessingPartialBaseIP = value; } }

        /// <summary>
        /// No check is made that this folder exists.
        /// </summary>
        private string _workingFolder;
        /// <summary>
        /// Working Folder or scan folder  
        /// </summary>
        public string WorkingFolder { get { return _workingFolder; } set { _workingFolder = value; } }

        /// <summary>
        /// The Default, Product and Archive paths come as server (WebRoot) and local (Folder)
        /// pairs. Nothing here keeps the two sides in step.
        /// </summary>
        private string _webRootDefaultPath;
        /// <summary>
        /// Server Default Path
        /// </summary>
        public string WebRootDefaultPath { get { return _webRootDefaultPath; } set { _webRootDefaultPath = value; } }

        private string _webRootProductPath;
        /// <summary>
        /// Server Product Path
        /// </summary>
        public string WebRootProductPath { get { return _webRootProductPath; } set { _webRootProductPath = value; } }

        private string _webRootArchivePath;
        /// <summary>
        /// Server Archive Path
        /// </summary>
        public string WebRootArchivePath { get { return _webRootArchivePath; } set { _webRootArchivePath = value; } }

        private string _folderDefaultPath;
        /// <summary>
        /// Local Default Path
        /// </summary>
        public string FolderDefaultPath { get { return _folderDefaultPath; } set { _folderDefaultPath = value; } }

        private string _folderProductPath;
        /// <summary>
        /// Local Product Path
        /// </summary>
        public string FolderProductPath { get { return _folderProductPath; } set { _folderProductPath = value; } }

        private string _folderArchivePath;
        /// <summary>
        /// Local Archive Path
        /// </summary>
        public string FolderArchivePath { get { return _folderArchivePath; } set { _folderArchivePath = value; } }
    }
}
