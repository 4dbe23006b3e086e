/*
 * Read-only CSLA object that copies an EncodeProfile data row into flat properties and works out
 * whether the profile is recording at a given moment from its scheduled start and end text.
 * Child_Fetch fills every property. ToString then reads them back through reflection as name=value
 * lines.
 */
using MatrixController.DataAccess;
using System;
using System.Collections.Generic;
using System.Text;

namespace MatrixController.Library.VBDCS
{
    [Serializable]
    public class LkEncodeProfileInfo : Csla.ReadOnlyBase<LkEncodeProfileInfo>
    {
        #region Business Properties
        public int ID { get; set; }
        public string MMSAddress { get; set; }
        public int? MMSPort { get; set; }
        public int? Channel { get; set; }
        public string AlternativeStreamURL { get; set; }
        public string ScheduledStartCR { get; set; }
        public string ScheduledEndCR { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
        public string DataIP1 { get; set; }
        public int? DataPort1 { get; set; }
        public string Setting5Val { get; set; }
        public string Setting8Val { get; set; }
        public string Setting10Val { get; set; }
        public bool EnableExternalRequest { get; set; }
        public bool IsRecording { get; set; }
        public bool Production { get; set; }
        #endregion

        /// <summary>
        /// Child_Fetch
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.EncodeProfile data, DateTime currentTime)
        {
            ID = data.ID;
            MMSAddress = data.MMSAddress;
            MMSPort= data.MMSPort;
            Channel = data.Channel;
            AlternativeStreamURL = data.AlternativeStreamURL;
            ScheduledStartCR = data.ScheduledStartCR;
            ScheduledEndCR = data.ScheduledEndCR;
            FileName = data.FileName;
            Path = data.Path;
            DataIP1 = data.DataIP1;
            DataPort1 = data.DataPort1;
            Setting5Val = data.Setting5Val;
            Setting8Val = data.Setting8Val;
            Setting10Val = data.Setting10Val;
            // A null Production value becomes false rather than leaving the flag unset.
            Production = data.Production.GetValueOrDefault(false);
            try
            {
                // DateTime.Parse throws on null or unreadable text, and the catch turns any such
                // failure into IsRecording false.
                var startTime = DateTime.Parse(data.ScheduledStartCR);
                var endTime = DateTime.Parse(data.ScheduledEndCR);
                // The start is inclusive and the end exclusive. With a 10:00–11:00 window, 10:59
                // counts as recording and 11:00 does not.
                IsRecording = currentTime >= startTime && currentTime < endTime;
            }
            catch (Exception)
            {
                IsRecording = false;
            }
            EnableExternalRequest = data.EnableExternalRequest.GetValueOrDefault(false);
        }

        /// <summary>
        /// Override ToString()
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var pi in this.GetType().GetProperties())
            {
                // Properties whose value is null, such as an unset MMSPort, produce no line at
                // all.
                if (pi.GetValue(this, null) != null)
                {
                    var value = pi.GetValue(this, null).ToString();
                    var result = string.Empty;
                    try
                    {
                        double number = double.Parse(value);
                        result = Math.Round(number, 2).ToString();
                    }
                    catch (Exception)
                    {
                        result = value;
                    }
                    sb.AppendLine(string.Format("{0}={1}", pi.Name, result));
                }
            }
            return sb.ToString();
        }
    }
}
