/*
 * Collects static helpers used across the controller: file-lock and existence checks, a
 * text-scanning reader for config-style XML and an XML indenter, WMI process lookup and
 * termination on local or remote machines, password-based symmetric encryption, network-drive
 * mapping and directory copy or delete, WinForms binding and message boxes, IPv4 lookup and ping,
 * service start mode and executable version, and SQL Server checks. Most nested classes stand
 * alone, but several chain together. CheckFileExist pings a UNC host through Network.PingServer,
 * and Processes uses Network.IsMyIP to decide whether to pass credentials.
 * Network.CheckSharingConnection pings a host, then maps and unmaps drive U: through Directory.
 * Processes is the only type with instance state, a per-address cache of WMI results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;

namespace MatrixController.Library
{

    public static class App_Util
    {
        /// <summary>
        /// Returns true when the file can't be opened for exclusive read/write. That covers a lock
        /// held by another process, a missing file and any other IOException. The probe handle is
        /// closed in finally, so the check itself leaves no lock behind. Non-IO failures such as
        /// UnauthorizedAccessException are rethrown rather than reported as locked.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            FileInfo file = new FileInfo(filePath);
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// For a UNC path the host is pinged first, so an unreachable server raises an exception
        /// instead of File.Exists quietly returning false. Example: "\\srv01\share\a.txt" drops the
        /// two leading backslashes, then takes "srv01" up to the next backslash. A UNC path with no
        /// further backslash makes IndexOf return -1 and Substring throw.
        /// </summary>
        public static bool CheckFileExist(string path)
        {
            if (path.StartsWith("\\\\"))
            {
                string s = path.Substring(2);
                string server = s.Substring(0, s.IndexOf('\\'));
                if (!Network.PingServer(server))
                {
                    throw new Exception("Unable to access Network path: \\\\" + server);
                }
            }

            return File.Exists(path);
        }

        /// <summary>
        /// Pulls a value out of config-style XML by plain text scanning rather than parsing. The
        /// key match ignores case, while the returned value keeps its case. Any failure, including
        /// a key that isn't found, yields an empty string.
        /// </summary>
        public static string getConfigValue(string contentXML, string key)
        {
            if (contentXML == null) return string.Empty;
            int pos = 0;
            key = key.ToLower();
            string checkingSubstring = contentXML;
            try
            {
                //Check if commented
                while (true)
                {
                    // Example: for `<add key="Port" value="5000" />` and key "port", pos lands on
                    // `key="port"`. The seven characters before it are inspected to tell whether
                    // the entry sits inside an XML comment.
                    pos = checkingSubstring.ToLower().IndexOf(string.Format("key=\"{0}\"", key));
                    // In `<!--<add key="port"` the text seven characters back starts "--<add ", so
                    // that match is skipped. If fewer than seven characters precede the match, or
                    // there is no match (pos -1), Substring throws and the catch returns empty.
                    string ss = checkingSubstring.Substring(pos - 7).Trim();
                    if (ss.StartsWith("-"))
                    {
                        // Moves past the start of the skipped match so the next IndexOf finds a
                        // later occurrence of the same key.
                        checkingSubstring = checkingSubstring.Substring(pos + key.Length);
                        continue;
                    }
                    else
                    {
                        checkingSubstring = checkingSubstring.Substring(pos).Trim();
                        break;
                    }
                }

                // The entry must be self-closing; without a later "/>" IndexOf returns -1 and
                // Substring throws, giving an empty result.
                int subLength = checkingSubstring.IndexOf("/>");
                // Continuing the example, the text up to "/>" is `key="port" value="5000" `.
                // Removing the `key="port"` prefix and trimming leaves `value="5000"`. Split on
                // quotes gives ["value=", "5000", ""], and element 1, "5000", is returned.
                // Whatever attribute comes first after the key supplies the value.
                return checkingSubstring.Substring(0, subLength).Substring(string.Format("key=\"{0}\"", key).Length).Trim().Split('"')[1];

            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Re-serialises the XML with indentation. Null or empty input gives "", and input that
        /// fails to parse is returned unchanged.
        /// </summary>
        public static string PrintXML(string XML)
        {
            if (string.IsNullOrEmpty(XML)) return "";
            string result = "";

            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.Unicode);
            XmlDocument document = new XmlDocument();

            try
            {
                // Load the XmlDocument with the XML.
                document.LoadXml(XML);

                writer.Formatting = Formatting.Indented;

                // Write the XML into a formatting XmlTextWriter
                document.WriteContentTo(writer);
                // Flushing pushes the writer's buffered output into the MemoryStream; without it
                // the reader below could see a partial or empty document.
                writer.Flush();
                mStream.Flush();

                // Have to rewind the MemoryStream in order to read
                // its contents.
                mStream.Position = 0;

                // Read MemoryStream contents into a StreamReader.
                StreamReader sReader = new StreamReader(mStream);

                // Extract the text from the StreamReader (retrieve formatted XML).
                result = sReader.ReadToEnd();
                
                mStream.Close();
                writer.Close();
                
                return result;
            }
            catch (Exception)
            {
                return XML;
            }
        }

        #region Classes

        #region Process
        /// <summary>
        /// Wraps WMI queries against Win32_Process on a given machine, plus two static helpers that
        /// work on processes of this machine through System.Diagnostics.
        /// </summary>
        public class Processes
        {
            #region Fields
            /// <summary>
            /// Keyed by address string. An entry is added only after a successful query, so a
            /// failed lookup is retried on the next call. A cached entry is reused for the life of
            /// the instance, so processes started or ended later are not reflected.
            /// </summary>
            private Dictionary<string, ManagementObjectCollection> serverCollection = new Dictionary<string, ManagementObjectCollection>();
            #endregion

            /// <summary>
            /// Matches the WMI Name property ignoring case; that property includes the extension,
            /// e.g. "notepad.exe". Returns the first match, or null when none matches or anything
            /// fails, including a null collection from a failed query.
            /// </summary>
            public ManagementObject GetProcessObject(string serverIPAddress, string userName,
                string passWord, string processName)
            {
                try
                {
                    ManagementObjectCollection processes = ServerProcessCollection(serverIPAddress, userName, passWord);

                    foreach (ManagementObject process in processes)
                    {
                        if (string.Compare(processName.ToUpper(), process.GetPropertyValue("Name").ToString().ToUpper()) == 0)
                            return process;
                    }
                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Terminates the process with the given id through WMI's Terminate method, then
            /// re-runs the same query until it returns no rows before reporting true. False means
            /// no process with that id was found or a WMI call threw.
            /// </summary>
            public bool ProcessTermination(string serverIPAddress, string userName,
                string passWord, int processId)
            {
                try
                {
                    string selectQuery = string.Format("select * from Win32_Process WHERE ProcessId='{0}'", processId);
                    ManagementObjectCollection processes = ManagementObjectCollectionSearcher(serverIPAddress, userName, passWord,
                        selectQuery);

                    foreach (ManagementObject process in processes)
                    {
                        process.InvokeMethod("Terminate", null);
                        process.Dispose();

                        #region Check Process Exist
                        //wait until the process has exited
                        while (true)
                        {
                            // Each pass issues a fresh query with no delay between passes; the
                            // loop exits only once the id no longer appears.
                            ManagementObjectCollection mCollection =
                                ManagementObjectCollectionSearcher(serverIPAddress, userName, passWord, selectQuery);
                            if (mCollection.Count == 0)
                            {
                                break;
                            }
                        }
                        #endregion

                        // Process ids are unique, so returning after the first row ends the
                        // method.
                        return true;
                    }
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Uses the cached, name-only query; callers get only the Name property from these
            /// objects.
            /// </summary>
            private ManagementObjectCollection ServerProcessCollection(string IPAddress, string userName, string passWord)
            {
                return ServerProcessCollection(IPAddress, userName, passWord, "select Name from Win32_Process");
            }

            /// <summary>
            /// Runs any WQL select against root\cimv2 on the given machine and returns the
            /// resulting collection.
            /// </summary>
            private ManagementObjectCollection ManagementObjectCollectionSearcher(string IPAddress, string userName, string passWord, string selectQuery)
            {
                ManagementObjectCollection mCollection;
                ConnectionOptions options = new ConnectionOptions();

                // WMI rejects explicit credentials on connections to the local machine. Username
                // and password are therefore set only when the address is not one of this host's
                // IPv4 addresses.
                if (!Network.IsMyIP(IPAddress))
                {
                    options.Username = userName;
                    options.Password = passWord;
                }

                ManagementScope scope = new ManagementScope(@"\\" + IPAddress + @"\root\cimv2");
                scope.Options = options;

                SelectQuery query = new SelectQuery(selectQuery);

                // Only the searcher is disposed; the returned collection stays usable by the
                // caller.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    mCollection = searcher.Get();
                }

                return mCollection;
            }

            /// <summary>
            /// Returns null on failure, which makes GetProcessObject's foreach throw; its own catch
            /// then maps that to null.
            /// </summary>
            private ManagementObjectCollection ServerProcessCollection(string IPAddress, string userName, string passWord, string selectQuery)
            {
                try
                {
                    if (serverCollection.ContainsKey(IPAddress))
                    {
                        return serverCollection[IPAddress];
                    }

                    ManagementObjectCollection mCollection = ManagementObjectCollectionSearcher(IPAddress, userName, passWord, selectQuery);
                    serverCollection.Add(IPAddress, mCollection);

                    return mCollection;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Compares against Process.ProcessName, which has no ".exe" suffix, so pass "notepad"
            /// rather than "notepad.exe". The comparison trims and ignores case.
            /// </summary>
            public static bool IsLocalApplicationExist(string processName)
            {
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.ProcessName.Trim().ToLower() == processName.Trim().ToLower()) return true;
                    }
                    catch (InvalidOperationException)
                    {
                        // the process has exited since the list was taken
                    }
                }

                return false;
            }

            /// <summary>
            /// Id 0 is the system idle process on Windows and is never killed here. Existence is
            /// checked first because GetProcessById throws ArgumentException for an id that isn't
            /// running.
            /// </summary>
            public static void TerminateActiveProcess(int pid)
            {
                if (pid == 0) return;

                if (Process.GetProcesses().Any(x => x.Id == pid))
                    Process.GetProcessById(pid).Kill();

            }
        }
        #endregion

        #region Cyper Utility

        /// <summary>
        /// Password-based symmetric encryption over any SymmetricAlgorithm with a public
        /// parameterless constructor. Encrypt and Decrypt must use the same T, password and salt to
        /// round-trip.
        /// </summary>
        public class CypherUtility
        {
            public static string Encrypt<T>(string value, string password, string salt)
                where T : SymmetricAlgorithm, new()
            {
                try
                {
                    // The salt is taken as UTF-16 bytes. Rfc2898DeriveBytes needs at least eight
                    // salt bytes, so salts shorter than four characters throw.
                    DeriveBytes rgb = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));

                    SymmetricAlgorithm algorithm = new T();

                    // KeySize and BlockSize are in bits, so shifting right by 3 gives bytes. For
                    // AES with a 256-bit key and 128-bit block this draws 32 key bytes, then 16 IV
                    // bytes, from the same derived stream. Decrypt must request them in the same
                    // order to get the same pair.
                    byte[] rgbKey = rgb.GetBytes(algorithm.KeySize >> 3);
                    byte[] rgbIV = rgb.GetBytes(algorithm.BlockSize >> 3);

                    ICryptoTransform transform = algorithm.CreateEncryptor(rgbKey, rgbIV);


                    using (MemoryStream stream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                        {
                            // Text is encoded as UTF-16 before encryption; Decrypt reads with the
                            // same encoding.
                            using (StreamWriter writer = new StreamWriter(cryptoStream, Encoding.Unicode))
                            {
                                writer.Write(value);
                            }
                        }
                        // ToArray is read after the CryptoStream is disposed, because disposing
                        // writes the final padded block; the bytes are returned as base64 text.
                        return Convert.ToBase64String(stream.ToArray());
                    }

                }
                catch (Exception exp)
                {
                    throw exp;
                }
            }

            /// <summary>
            /// Reverses Encrypt: base64-decodes the text, rebuilds the same key and IV from
            /// password and salt, and decrypts back to UTF-16 text.
            /// </summary>
            public static string Decrypt<T>(string text, string password, string salt) where T : SymmetricAlgorithm, new()
            {
                try
                {
                    DeriveBytes rgb = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));

                    SymmetricAlgorithm algorithm = new T();

                    byte[] rgbKey = rgb.GetBytes(algorithm.KeySize >> 3);
                    byte[] rgbIV = rgb.GetBytes(algorithm.BlockSize >> 3);

                    ICryptoTransform transform = algorithm.CreateDecryptor(rgbKey, rgbIV);

                    using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(text)))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Read))
                        {
                            using (StreamReader reader = new StreamReader(cryptoStream, Encoding.Unicode))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    throw exp;
                }
            }
        } 
        #endregion

        #region Directory

        /// <summary>
        /// Network-drive mapping through CommonLibrary.NetworkDrive, plus recursive copy, emptying
        /// and writability checks on directories.
        /// </summary>
        public class Directory
        {
            #region Fields
            /// <summary>
            /// Win32 error code for access denied, treated as non-fatal when mapping.
            /// </summary>
            const int ERROR_ACCESS_DENIED = 5;
            #endregion

            /// <summary>
            /// First maps the shared folder named by Global.SHAREDFOLDER on the machine. Only if
            /// that throws does it map the machine's c$ administrative share to the same letter,
            /// and errors from that second attempt propagate.
            /// </summary>
            public static void MapCDrive(string machineName, string user, string pwd, char driveLetter)
            {
                bool correct = true;
                try
                {
                    MapCDriveExecute(machineName, user, pwd, driveLetter, false);
                }
                catch (Exception)
                {
                    correct = false;
                    //Try map other shared folder
                }

                if (!correct)
                    MapCDriveExecute(machineName, user, pwd, driveLetter, true);
            }

            private static void MapCDriveExecute(string machineName, string user, string pwd, char driveLetter, bool isMapCDrive)
            {
                CommonLibrary.NetworkDrive oNetDrive = new CommonLibrary.NetworkDrive();
                oNetDrive.LocalDrive = string.Format("{0}:", driveLetter.ToString());
                oNetDrive.Persistent = false;
                oNetDrive.SaveCredentials = false;
                oNetDrive.Force = true;

                if (isMapCDrive)
                    oNetDrive.ShareName = string.Format("\\\\{0}\\c$", machineName);
                else
                    oNetDrive.ShareName = string.Format(@"\\{0}\{1}", machineName, Global.SHAREDFOLDER);

                try
                {
                    oNetDrive.MapDrive(user, pwd);
                }
                catch (System.ComponentModel.Win32Exception exp)
                {
                    // Access denied and 1219 return without error. 1219 is the Windows code for a
                    // second connection to the same server under different credentials. In both
                    // cases MapCDrive does not fall back to c$.
                    if (exp.NativeErrorCode == ERROR_ACCESS_DENIED) return;
                    if (exp.NativeErrorCode == 1219) return; // for dual map in VM drive
                    else throw exp;
                }
                catch (Exception exp)
                {
                    throw exp;
                }
            }

            /// <summary>
            /// Removes the mapping for the drive letter and swallows any error, e.g. when nothing
            /// is mapped to that letter.
            /// </summary>
            public static void UnMapCDrive(char driveLetter)
            {
                try
                {
                    CommonLibrary.NetworkDrive oNetDrive =
                        new CommonLibrary.NetworkDrive { LocalDrive = string.Format("{0}:", driveLetter.ToString()), Force = true, Persistent = true };
                    oNetDrive.UnMapDrive();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Recursively copies the tree under sourceDir into targetDir. The top-level targetDir
            /// must already exist, while subfolders are created as needed. File.Copy here doesn't
            /// overwrite, so an existing file of the same name throws IOException.
            /// </summary>
            public static void Copy(string sourceDir, string targetDir)
            {
                //Copy all the files
                string[] files = System.IO.Directory.GetFiles(sourceDir);

                foreach (string file in files)
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)));
                }

                //Process subdirectories
                string[] dirs = System.IO.Directory.GetDirectories(sourceDir);

                foreach (string folder in dirs)
                {
                    string target = Path.Combine(targetDir, Path.GetFileName(folder));
                    System.IO.Directory.CreateDirectory(target);
                    Copy(folder, target);
                }
            }

            /// <summary>
            /// Empties the directory but keeps it: files are deleted first, then each subdirectory
            /// with everything under it.
            /// </summary>
            public static void DeleteAll(string directoryPath)
            {
                DirectoryInfo d = new DirectoryInfo(directoryPath);

                FileInfo[] Files = d.GetFiles();
                foreach (FileInfo file in Files)
                {
                    file.Delete();
                }

                DirectoryInfo[] Dirs = d.GetDirectories();
                foreach (DirectoryInfo subd in Dirs)
                {
                    subd.Delete(true);
                }
            }

            /// <summary>
            /// Tests write access by creating and deleting a timestamped temp file. Returns false
            /// if the directory is missing or either step fails. The name has one-second
            /// resolution, so two calls in the same second target the same file.
            /// </summary>
            public static bool IsDirectoryPermitted(string directory)
            {
                string fName = string.Format(@"{0}\temp_{1}.txt", directory, DateTime.Now.ToString("MM_dd_yy_hh_mm_ss"));

                if (!System.IO.Directory.Exists(directory)) return false;

                try
                {
                    using (File.Create(fName)) { }
                    File.Delete(fName);

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        #endregion

        #region Events
        public class Events
        {
            /// <summary>
            /// Raises the handler with null EventArgs, so handlers must not read their e argument.
            /// </summary>
            public static void TriggerHandler(object sender, System.EventHandler evntHandler)
            {
                if (evntHandler != null)
                    evntHandler(sender, null);
            }
        }
        #endregion

        #region Win_Form
        public class Win_Form
        {
            #region Methods
            /// <summary>
            /// Replaces whatever the panel holds with the given control, docked to fill it.
            /// Controls.Clear removes the old controls without disposing them.
            /// </summary>
            public static void BindControl(System.Windows.Forms.Panel panel, System.Windows.Forms.UserControl usercontrol)
            {
                usercontrol.Dock = DockStyle.Fill;
                panel.Controls.Clear();
                panel.Controls.Add(usercontrol);
            }

            /// <summary>
            /// Current is captured before DataSource is cleared, since clearing empties the list
            /// and Current would then be null. Only a root source drops its data source. cancel
            /// picks CancelEdit over EndEdit on the captured item.
            /// </summary>
            public static void UnbindBindingSource(BindingSource source, bool cancel, bool isRoot)
            {
                IEditableObject item = source.Current as IEditableObject;

                if (isRoot)
                    source.DataSource = null;

                if (item != null)
                    if (cancel)
                        item.CancelEdit();
                    else
                        item.EndEdit();
            }

            public static void SuccessfullMessage(string msg)
            {
                MessageBox.Show(msg, "System Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            public static void ErrorMessage(string msg)
            {
                MessageBox.Show(msg, "System Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            public static void ExclamationMessage(string msg)
            {
                MessageBox.Show(msg, "System Message", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            #endregion
        }
        #endregion

        #region Network
        /// <summary>
        /// IPv4-only name and address helpers plus reachability checks, used by Processes and
        /// Directory callers.
        /// </summary>
        public static class Network
        {

            /// <summary>
            /// Exact string comparison against this host's IPv4 addresses as resolved from its host
            /// name, so only dotted IPv4 text that DNS returns for this host matches.
            /// </summary>
            public static bool IsMyIP(string ip)
            {
                return GetLocalListIP().Contains(ip);
            }

            public static List<string> GetLocalListIP()
            {
                List<string> ipAddrss = new List<string>();

                foreach (IPAddress ipAddress in GetLocalIP4Addresses())
                {
                    ipAddrss.Add(ipAddress.ToString());
                }

                return ipAddrss;
            }

            public static List<IPAddress> GetLocalIP4Addresses()
            {
                return GetIPAddressesByName(Dns.GetHostName());
            }

            /// <summary>
            /// True when DNS resolution of computerName yields ip among its IPv4 addresses;
            /// resolution failures propagate from Dns.GetHostAddresses.
            /// </summary>
            public static bool CheckComputerNameAndIP(string computerName, string ip)
            {
                List<string> ipAddrss = new List<string>();

                foreach (IPAddress ipAddress in GetIPAddressesByName(computerName))
                {
                    ipAddrss.Add(ipAddress.ToString());
                }

                return ipAddrss.Contains(ip);
            }

            /// <summary>
            /// IPv6 addresses are dropped, so a host known only by IPv6 gives an empty list. An IP
            /// literal passed as the name resolves to itself.
            /// </summary>
            public static List<IPAddress> GetIPAddressesByName(string computerName)
            {
                List<IPAddress> ipv4Addresses = new List<IPAddress>();
                IPAddress[] ipAddresses = Dns.GetHostAddresses(computerName);
                foreach (IPAddress ipAddress in ipAddresses)
                {
                    // filter out IPv6 addresses
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                        ipv4Addresses.Add(ipAddress);
                }

                return ipv4Addresses;
            }

            /// <summary>
            /// Case-insensitive scheme-prefix test. Anything else, including local file paths, is
            /// not a network stream.
            /// </summary>
            public static bool IsNetworkStream(string path)
            {
                path = path.ToLower();
                if (path.StartsWith("udp:") || path.StartsWith("tcp:") ||
                    path.StartsWith("http:") || path.StartsWith("rtp:") ||
                    path.StartsWith("rtsp:"))
                    return true;
                else
                    return false;
            }


            public static bool PingServer(string serverIP)
            {
                Byte[] ip = new Byte[4];
                int index = 0;

                foreach (var item in serverIP.Split('.'))
                {
                    try
                    {
                        ip[index] = byte.Parse(item);
                        index++;
                    }
                    catch (Exception)
                    {
                        index = -1; // a server name, which Ping resolves
                        break;
                    }
                }

                bool isReplySuccess = false;
                using (Ping ping = new Ping())
                {
                    // Built on both paths but used only when every part parsed as a byte.
                    IPAddress ipAddress = new IPAddress(ip);
                    try
                    {
                        // Sends one echo with a 1500 ms timeout and a 4-byte payload; any
                        // exception, e.g. an unresolvable name, counts as unreachable.
                        if ((index < 0 ? ping.Send(serverIP, 1500, new byte[] { 0, 1, 2, 3 }) : ping.Send(ipAddress, 1500, new byte[] { 0, 1, 2, 3 })).Status == IPStatus.Success)
                            isReplySuccess = true;
                        else
                            isReplySuccess = false;
                    }
                    catch (Exception)
                    {
                        isReplySuccess = false;
                    }

                    return isReplySuccess;
                }
            }

            /// <summary>
            /// Checks a share connection by pinging, then mapping drive U: with the given
            /// credentials; the mapping is always removed in finally. Unreachable hosts and mapping
            /// failures throw. Error codes that MapCDriveExecute tolerates pass silently.
            /// </summary>
            public static void CheckSharingConnection(string serverIP, string username, string password)
            {
                if (PingServer(serverIP))
                {
                    try
                    {
                        App_Util.Directory.MapCDrive(serverIP, username, password, 'u');
                    }
                    catch (Exception exp)
                    {
                        throw exp;
                    }
                    finally
                    {
                        App_Util.Directory.UnMapCDrive('u');
                    }
                }
                else
                {
                    throw new Exception("Unable to connect the Server.");
                }
            }
        }
        #endregion

        #region ServiceManagement

        public static class Services
        {
            /// <summary>
            /// Returns Unknown when no service has that name and Refused when the unrestricted
            /// permission demand fails. Any other failure gives Error. A StartMode other than
            /// "Disabled", such as Auto or Manual, counts as Enabled, and with several matches the
            /// last one decides.
            /// </summary>
            public static Enums.StartupState ServicesStatus(string servicenameStr)
            {
                Enums.StartupState state = Enums.StartupState.Unknown;
                try
                {
                    System.Security.PermissionSet perm =
                        new System.Security.PermissionSet(System.Security.Permissions.PermissionState.Unrestricted);
                    perm.Demand();
                    string queryStr = "SELECT * FROM Win32_Service WHERE Name='" + EscapeWql(servicenameStr) + "'";
                    ManagementObjectSearcher mo = new ManagementObjectSearcher(queryStr);
                    ManagementObjectCollection moCol = mo.Get();
                    foreach (ManagementObject mObj in moCol)
                    {
                        if (mObj["StartMode"].ToString() == "Disabled")
                            state = Enums.StartupState.Disabled;
                        else
                            state = Enums.StartupState.Enabled;
                    }
                    return state;
                }
                catch (System.Security.SecurityException)
                {
                    return Enums.StartupState.Refused;
                }
                catch (Exception)
                {
                    return Enums.StartupState.Error;
                }
            }

            /// <summary>
            /// WQL string literals use backslash escapes. Backslashes are doubled before quotes are
            /// escaped, so the escaping backslash isn't itself doubled; e.g. "a'b" becomes "a\'b".
            /// </summary>
            private static string EscapeWql(string value)
            {
                if (value == null) return string.Empty;
                return value.Replace("\\", "\\\\").Replace("'", "\\'");
            }

            public static string GetServiceVersion(string serviceName)
            {
                string executablePath = GetExecutablePathForService(serviceName, RegistryView.Registry32, false);

                if (string.IsNullOrEmpty(executablePath)) return "0.0.0.0";

                FileVersionInfo fi = FileVersionInfo.GetVersionInfo(executablePath);
                return fi.FileVersion;
            }

            /// <summary>
            /// Reads ImagePath under HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt; in the
            /// chosen view and reduces it to a bare file path.
            /// </summary>
            public static string GetExecutablePathForService(string serviceName,
                RegistryView registryView, bool throwErrorIfNonExisting)
            {
                string regServices =
                    "SYSTEM\\CurrentControlSet\\Services\\" + serviceName;

                RegistryKey currentServices =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(regServices);

                if (currentServices == null)
                {
                    if (throwErrorIfNonExisting)
                        throw new ArgumentException("Non-existent service: " + serviceName, "serviceName");

                    return null;
                }

                string value = currentServices.GetValue("ImagePath").ToString();
                currentServices.Close();

                // Quoted: `"C:\Program Files\Svc\svc.exe" -run` gives `C:\Program
                // Files\Svc\svc.exe`. Unquoted: `C:\Svc\svc.exe -run` drops the whitespace and
                // everything after ".exe". A path with no ".exe" followed by whitespace is kept as
                // is.
                if (value.StartsWith("\""))
                {
                    value = Regex.Match(value, "\"([^\"]+)\"").Groups[1].Value;
                }
                else
                {
                    value = Regex.Replace(value, @"(\.exe)\s.*$", "$1", RegexOptions.IgnoreCase);
                }

                // Expands variables such as %SystemRoot% that ImagePath values often contain.
                return Environment.ExpandEnvironmentVariables(value);
            }
        }

        #endregion

        #region Database

        public static class Database
        {
            /// <summary>
            /// Opens a SQL Server login with the given credentials and throws if the database has
            /// no table named ErrorsLog; connection failures propagate.
            /// </summary>
            public static void CheckVBMasterErrorLogDBConnection(string datasource, string database, string username, string password)
            {
                string connectionString = "Data Source={0};Initial Catalog={1};User ID={2};Password={3}";
                connectionString = string.Format(connectionString, datasource, database, username, password);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    try
                    {
                        conn.Open();
                        // The restriction array is catalog, schema, table name. Only the name is
                        // constrained, so an ErrorsLog in any schema passes.
                        DataTable schema = conn.GetSchema("TABLES", new string[3] { null, null, "ErrorsLog" });
                        if (schema.Rows.Count == 0)
                            throw new Exception("Invalid DB. This is not the correct DB for ErrorLog.");
                    }
                    catch (Exception exp)
                    {
                        throw exp;
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }

            /// <summary>
            /// Returns null when the server can't be reached or login fails, so callers must tell
            /// that apart from an empty list. Otherwise it returns the first column of each
            /// Databases schema row, which is the database name.
            /// </summary>
            public static List<string> GetDatabaseList(string server, string dbUserName, string dbPassword)
            {
                List<string> list = new List<string>();
                string connectionString = string.Format("Data Source={0};User ID={1};Password={2};", server, dbUserName, dbPassword);

                DataTable table = null;
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    try
                    {
                        conn.Open();
                    }
                    catch (Exception)
                    {
                        // if no connection to the server return null
                        return null;
                    }

                    // Schema read errors after a successful open are not caught and reach the
                    // caller.
                    table = conn.GetSchema("Databases");
                    conn.Close();
                }

                if (table != null)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        if (row.ItemArray.Count() > 0)
                            list.Add(row.ItemArray[0].ToString());
                    }
                }

                return list;
            }
        }
        #endregion
        #endregion

    }
}
