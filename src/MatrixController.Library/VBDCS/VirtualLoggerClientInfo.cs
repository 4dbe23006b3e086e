/*
 * Read-only CSLA business object describing one virtual logger client. It is filled from a
 * data-access VirtualLoggerClient entity, flattening the fields of its linked restreamer profile
 * and the channel of its encode profile into plain properties. Child_Fetch follows the CSLA
 * child-fetch naming convention and receives the entity. ToString lists every non-null public
 * property as name=value lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Csla;
using MatrixController;
using MatrixController.DataAccess;
using System.Reflection;
using System.ComponentModel;

namespace MatrixController.Library.VBDCS
{
    [Serializable()]
    public class VirtualLoggerClientInfo : ReadOnlyBase<VirtualLoggerClientInfo>
    {

        #region Properties
        /// <summary>
        /// Backing fields; the profile_* fields hold copies of the linked restreamer profile's
        /// values rather than a reference to it.
        /// </summary>
        private int id;
        private string machine_IP;
        private bool isActive;
        private int channel_number;
        private int profile_Id;
        private string profile_Name;
        private string profile_SendCommand;
        private string profile_Port;
        private string profile_ReceivedCommand;
        private string profile_Description;

        public int ID
        {
            get { return id; }
            set { id = value; }
        }
        public string Machine_IP
        {
            get { return machine_IP; }
            set { machine_IP = value; }
        }
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }
        public int Channel_Number
        {
            get { return channel_number; }
            set { channel_number = value; }
        }
        public int Profile_Id
        {
            get { return profile_Id; }
            set { profile_Id = value; }
        }
        public string Profile_Name
        {
            get { return profile_Name; }
            set { profile_Name = value; }
        }
        public string Profile_SendCommand
        {
            get { return profile_SendCommand; }
            set { profile_SendCommand = value; }
        }
        public string Profile_Port
        {
            get { return profile_Port; }
            set { profile_Port = value; }
        }
        public string Profile_ReceivedCommand
        {
            get { return profile_ReceivedCommand; }
            set { profile_ReceivedCommand = value; }
        }
        public string Profile_Description
        {
            get { return profile_Description; }
            set { profile_Description = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Nullable columns fall back to 0 or false. Profile_* strings are set only when a
        /// restreamer profile is linked, and otherwise stay null. Channel_Number stays 0 without an
        /// encode profile.
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.VirtualLoggerClient data)
        {
            ID = data.Id;
            Profile_Id = data.RestreamerProfile_Id.GetValueOrDefault(0);
            if (data.RestreamerProfile != null)
            {
                Profile_Name = data.RestreamerProfile.Name;
                Profile_SendCommand = data.RestreamerProfile.SendCommand;
                Profile_Port = data.RestreamerProfile.Port;
                Profile_ReceivedCommand = data.RestreamerProfile.RecievedCommand;
                Profile_Description = data.RestreamerProfile.Description;
            }
            Machine_IP = data.MachineIP;
            IsActive = data.IsActive.GetValueOrDefault(false);
            if (data.EncodeProfile != null)
                Channel_Number = data.EncodeProfile.Channel.GetValueOrDefault(0);
        }
        #endregion

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            // GetProperties returns all public instance properties, including those inherited from
            // ReadOnlyBase; properties whose value is null are skipped.
            foreach (PropertyInfo prop in GetType().GetProperties())
            {
                if (prop.GetValue(this, null) != null)
                {
                    var value = prop.GetValue(this, null).ToString();
                    var strValue = string.Empty;
                    // Values that parse as numbers are rounded to two decimals, e.g. 3.14159
                    // prints as 3.14 and 5 stays 5. Text such as "True" or a profile name fails to
                    // parse and is printed unchanged.
                    try
                    {
                        double dbValue = double.Parse(value);
                        strValue = Math.Round(dbValue, 2).ToString();

                    }
                    catch (Exception)
                    {
                        strValue = value;
                    }

                    stringBuilder.AppendLine(string.Format("{0}={1}", prop.Name, strValue));
                }
            }

            return stringBuilder.ToString();
        }
    }
}
