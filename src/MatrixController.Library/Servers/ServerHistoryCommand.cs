/*
 * Keeps a history of database connection entries in an XML file at a fixed path, with each
 * password encrypted for the current Windows user. The static AddEntry and GetEntries each build a
 * throwaway instance. Its private constructor creates the file with an empty connections root if
 * it is missing. The call then goes on to Add or GetList. Every operation reloads the file from
 * disk, so nothing is cached between calls, and Add saves the whole document back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using MatrixController.Library.VBMaster;

namespace MatrixController.Library.Servers
{
    public class ServerHistoryCommand
    {
        /// <summary>
        /// Every instance and every call reads and writes this same absolute path.
        /// </summary>
        const string path = @"c:\temp\MatrixController_HistoryConnections.xml";

        public static void AddEntry(string serverName, string database, string username, string password)
        {
            var manager = new ServerHistoryCommand();
            manager.Add(serverName, database, username, password);
        }

        public static List<DBSchema> GetEntries()
        {
            var manager = new ServerHistoryCommand();
            return manager.GetList();
        }

        /// <summary>
        /// The constructor is private so that instances come only through the static methods, which
        /// guarantees the file exists before Add or GetList run.
        /// </summary>
        private ServerHistoryCommand()
        {
            // create a file if file not exists
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                var writer = XmlWriter.Create(path);
                writer.WriteStartDocument();
                writer.WriteStartElement("connections");
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
        }

        public void Add(string serverName, string database, string username, string password)
        {
            // Returns silently if the file disappeared after the constructor ran.
            if (!File.Exists(path)) return;

            // IsContains loads the file itself, so adding a new entry reads the file twice.
            if (IsContains(serverName, database, username, password)) return;

            // Create the XmlDocument.
            var doc = new XmlDocument();
            // A null resolver stops the load from fetching external resources such as DTDs
            // referenced by the file.
            doc.XmlResolver = null;
            doc.Load(path);
            XmlElement elmNew = doc.CreateElement("conn");
            elmNew.SetAttribute("ServerName", serverName);
            elmNew.SetAttribute("Database", database);
            elmNew.SetAttribute("Username", username);
            // The attribute holds Base64 of DPAPI ciphertext with CurrentUser scope, so only the
            // same Windows user can decrypt it.
            elmNew.SetAttribute("Password", Protect(password));
            doc.DocumentElement.AppendChild(elmNew);
            doc.Save(path);
        }

        private bool IsContains(string serverName, string database, string username, string password)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            var nodes = doc.SelectNodes("connections/conn");
            foreach (XmlNode item in nodes)
            {
                // The match ignores case on all four fields, and the password is compared after
                // decryption. For example, server "SRV1" and "srv1" count as the same entry. A
                // conn element missing any of these attributes makes the indexer return null, and
                // reading Value then throws.
                if (item.Attributes["ServerName"].Value.ToLower() == serverName.ToLower()
                    && item.Attributes["Database"].Value.ToLower() == database.ToLower()
                    && item.Attributes["Username"].Value.ToLower() == username.ToLower()
                    && Unprotect(item.Attributes["Password"].Value).ToLower() == password.ToLower())
                    return true;
            }
            return false;
        }

        public List<DBSchema> GetList()
        {
            // A missing file yields an empty list rather than an error.
            if (!File.Exists(path)) return new List<DBSchema>();
            
            var list = new List<DBSchema>();
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            var nodes = doc.SelectNodes("connections/conn");
            foreach (XmlNode item in nodes)
            {
                // Passwords come back decrypted, so callers receive plain text.
                list.Add(new DBSchema() 
                {
                     Server = item.Attributes["ServerName"].Value,
                     DBName = item.Attributes["Database"].Value,
                     Username = item.Attributes["Username"].Value,
                     Password = Unprotect(item.Attributes["Password"].Value)
                });
            }
            return list;
        }

        // a password is kept encrypted for the current Windows user (DPAPI), never in plain text
        private static string Protect(string password)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// A value that is not valid Base64, or that DPAPI cannot decrypt (for example, one
        /// protected by another Windows user), is returned unchanged instead of throwing.
        /// </summary>
        private static string Unprotect(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return value; // an entry written in plain text before passwords were protected
            }
        }
    }
}
