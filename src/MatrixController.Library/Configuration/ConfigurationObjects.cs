/*
 * Loads the appSettings entries of an XML configuration string into a CSLA editable list of
 * ConfigurationObject children, each carrying a key, value and boolean status, and writes them
 * back out as XML. Both factory methods fill a Criteria and go through DataPortal.Fetch, which
 * parses the "configuration/appSettings/add" nodes. It marks each key as true either from a
 * caller-supplied key list or from the viewable keys of a database template looked up by server
 * name. The fetch stores which factory was used in GlobalFactoryMethodType, and ToString reads it
 * to decide whether to emit every entry or only those with Status true. IsValid records whether
 * parsing succeeded, and ToString returns an empty string while it is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Xml;


namespace MatrixController.Library.Configuration
{
    [Serializable]
    public class ConfigurationObjects : BusinessBindingListBase<ConfigurationObjects, ConfigurationObject>
    {
        /// <summary>
        /// Written by DataPortal_Fetch: true only when every node was processed without an
        /// exception, false otherwise.
        /// </summary>
        private bool m_isValid;
        public bool IsValid
        {
            get
            {
                return m_isValid;
            }
            set
            {
                m_isValid = value;
            }
        }
         

        #region Properties
        /// <summary>
        /// Stored by DataPortal_Fetch before parsing, so it keeps the raw input even when the XML
        /// fails to load.
        /// </summary>
        private string m_configurationString;
        public string ConfigurationString
        {
            get
            {
                return m_configurationString;
            }
            set
            {
                m_configurationString = value;
            }
        }




        /// <summary>
        /// Carries the factory arguments to DataPortal_Fetch and must be serializable for the data
        /// portal. Only the members used by the chosen FactoryMethodType are set: EditableKeys for
        /// the editable list, ServerName for the viewable list.
        /// </summary>
        [Serializable()]
        private class Criteria
        {
            
            private string m_configurationString;
            public string ConfigurationString
            {
                get
                {
                    return m_configurationString;
                }

                set
                {
                    m_configurationString = value;
                }
            }

            private List<string> m_editableKeys;
            public List<string> EditableKeys
            {
                get
                {
                    return m_editableKeys;
                }
                set
                {
                    m_editableKeys = value;
                }
            }

            private FactoryMethodEnum m_FactoryMethodType;
            public FactoryMethodEnum FactoryMethodType
            {
                get
                {
                    return m_FactoryMethodType;
                }
                set
                {
                    m_FactoryMethodType = value;
                }
            }

            private string m_ServerName;

            public string ServerName
            {
                get
                {
                    return m_ServerName;
                }
                set
                {
                    m_ServerName = value;
                }
            }
        	
            /// <summary>
            /// Chooses the status source in DataPortal_Fetch and, through GlobalFactoryMethodType,
            /// which entries ToString writes.
            /// </summary>
            public enum FactoryMethodEnum
            {
                GetConfigurationEditableList=0,
                GetConfigurationViewableList=1,
            }
        }
        #endregion

        #region Factory Methods
        

        /// <summary>
        /// A key gets Status true when editableList contains it; the match is exact and
        /// case-sensitive against the untrimmed key attribute. For example, editableList
        /// ["Timeout"] gives key="Timeout" true and key="timeout" false.
        /// </summary>
        public static ConfigurationObjects GetConfigurationEditableList(List<string> editableList,string configString)
        {
            Criteria crit = new Criteria();
            crit.ConfigurationString = configString;
            crit.EditableKeys = editableList; crit.FactoryMethodType =Criteria.FactoryMethodEnum.GetConfigurationEditableList;
            return DataPortal.Fetch<ConfigurationObjects>(crit);
            
        }

        /// <summary>
        /// Status comes from the viewable keys of the template whose server name equals serverName,
        /// ignoring case and surrounding whitespace.
        /// </summary>
        public static ConfigurationObjects GetConfigurationViewableList(string serverName, string configString)
        {
            Criteria crit = new Criteria();
            crit.ConfigurationString = configString;
            crit.ServerName = serverName;
            crit.FactoryMethodType = Criteria.FactoryMethodEnum.GetConfigurationViewableList;
            return DataPortal.Fetch<ConfigurationObjects>(crit);
        }

        
        


        /// <summary>
        /// List-changed events are suspended while children are added and turned back on at the
        /// end, whether or not parsing succeeded.
        /// </summary>
        private void DataPortal_Fetch(Criteria crit)
        {
            RaiseListChangedEvents = false;
            ConfigurationString = crit.ConfigurationString;
            XmlDocument doc = new XmlDocument();
            // With a null resolver, no external DTDs or entities are fetched while the string
            // loads.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(crit.ConfigurationString);
                // The path is relative to the document, so the root element must be
                // "configuration". An add node missing a key or value attribute throws inside the
                // try, which sets IsValid false; children added before that node stay in the list.
                XmlNodeList list = doc.SelectNodes("configuration/appSettings/add");
                if (crit.FactoryMethodType == Criteria.FactoryMethodEnum.GetConfigurationEditableList)
                {
                    foreach (XmlNode node in list)
                    {
                        string key = node.Attributes["key"].Value;
                        string value = node.Attributes["value"].Value;
                        bool status;
                        // The lookup uses the raw key, but the child is created with the trimmed
                        // key and value.
                        if (crit.EditableKeys.Contains(key))
                        {
                            status = true;
                        }
                        else
                        {
                            status = false;
                        }
                        Add(DataPortal.FetchChild<ConfigurationObject>(key.Trim(), value.Trim(), status));

                    }
                }
                else
                {
                    // Opened only for the viewable branch, using Global.GETCONNECTION_STRING.
                    using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                    {
                        List<string> viewList = new List<string>();
                        // If more than one template matches, SingleOrDefault throws and the catch
                        // sets IsValid false. If none matches, viewList stays empty and every
                        // entry gets Status false.
                        DataAccess.Template template = (from r in ctx.ObjectContext.Templates where r.Template_ServerName.Trim().ToLower() == crit.ServerName.ToLower().Trim() select r).SingleOrDefault();
                        if (template != null)
                            viewList = Global.GetViewableKeys(template.Template_Content);
                        foreach (XmlNode node in list)
                        {
                            string key = node.Attributes["key"].Value;
                            string value = node.Attributes["value"].Value;
                            bool status;
                            if (viewList.Contains(key))
                            {
                                status = true;
                            }
                            else
                            {
                                status = false;
                            }
                            Add(DataPortal.FetchChild<ConfigurationObject>(key.Trim(), value.Trim(), status));

                        }

                    }



                }
                // Reached only after every add node has been turned into a child.
                this.IsValid = true;
            }
            catch (Exception)
            {
                this.IsValid = false;
            }
            // Set after the try block, so it is recorded even when the fetch failed.
            GlobalFactoryMethodType = crit.FactoryMethodType;
            RaiseListChangedEvents = true;
        }
        #endregion

        private Criteria.FactoryMethodEnum GlobalFactoryMethodType { get; set; }

        /// <summary>
        /// Serializes the children back into configuration/appSettings/add elements. Writing into a
        /// StringBuilder makes XmlWriter declare utf-16, so the text is replaced to read utf-8. The
        /// replacement also changes any other "utf-16" text in the output, including values.
        /// </summary>
        public override string ToString()
        {
            if (this.IsValid)
            {
                StringBuilder sb = new StringBuilder();
                XmlWriter writer = XmlTextWriter.Create(sb);
                writer.WriteStartDocument();
                writer.WriteStartElement("configuration");
                writer.WriteStartElement("appSettings");
                // The editable list writes all entries, so non-editable keys are kept in the
                // output.
                if (GlobalFactoryMethodType == Criteria.FactoryMethodEnum.GetConfigurationEditableList)
                {
                    foreach (var item in this)
                    {
                        writer.WriteStartElement("add");
                        writer.WriteAttributeString("key", item.Key);
                        writer.WriteAttributeString("value", item.Value);
                        writer.WriteEndElement();
                    }

                }
                else
                {
                    // The viewable list writes only entries whose Status is true, so keys not
                    // named by the template are left out.
                    foreach (var item in this.Where(i=>i.Status==true))
                    {
                        writer.WriteStartElement("add");
                        writer.WriteAttributeString("key", item.Key);
                        writer.WriteAttributeString("value", item.Value);
                        writer.WriteEndElement();
                    }  
                }

                writer.WriteEndDocument();
                writer.Flush();
                return sb.ToString().Replace("utf-16", "utf-8");
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Writes every child whatever its Status, and does not check IsValid. Both branches
        /// produce the same output. The encoding text is replaced the same way as in ToString.
        /// </summary>
        public string GetFullConfiguration()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter writer = XmlTextWriter.Create(sb);
            writer.WriteStartDocument();
            writer.WriteStartElement("configuration");
            writer.WriteStartElement("appSettings");
            if (GlobalFactoryMethodType == Criteria.FactoryMethodEnum.GetConfigurationEditableList)
            {
                foreach (var item in this)
                {
                    writer.WriteStartElement("add");
                    writer.WriteAttributeString("key", item.Key);
                    writer.WriteAttributeString("value", item.Value);
                    writer.WriteEndElement();
                }
            }
            else
            {
                foreach (var item in this)
                {
                    writer.WriteStartElement("add");
                    writer.WriteAttributeString("key", item.Key);
                    writer.WriteAttributeString("value", item.Value);
                    writer.WriteEndElement();
                }
            }

            writer.WriteEndDocument();
            writer.Flush();
            return sb.ToString().Replace("utf-16", "utf-8");
        }
        /// <summary>
        /// With events suspended, Child_Update is called once for each deleted item and then once
        /// for each remaining item. DeletedList is cleared between the two loops.
        /// </summary>
        protected override void DataPortal_Update()
        {
            this.RaiseListChangedEvents = false;

            for (int index = 0; index < this.DeletedList.Count(); index++)
            {
                this.Child_Update();
            }
            this.DeletedList.Clear();

            for (int index = 0; index < this.Count(); index++)
            {
                this.Child_Update();
            }
            this.RaiseListChangedEvents = true;
        }

    }
}
