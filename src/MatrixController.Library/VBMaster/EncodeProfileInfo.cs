namespace MatrixController.Library.VBMaster
{
    using System;
    using System.Linq;

    /// <summary>
    /// cached database
    /// </summary>
    [Serializable]
    public class EncodeProfileInfo : Csla.ReadOnlyBase<EncodeProfileInfo>
    {
        public int EncodeProfileInfo_ID { get; set; }

        public int EncodeProfileInfo_Channel_Id { get; set; }

        public string EncodeProfileInfo_Channel_Name { get; set; }

        public string EncodeProfileInfo_AlternativesStreamURL { get; set; }

        public string EncodedProfileInfo_Channel_FileName { get; set; }

        /// <summary>
        /// Complete Stream URL for alternatives screen
        /// </summary>
        public string AlternativeStreamURL_IP { get; set; }

        /// <summary>
        /// Complete Stream URL for alternatives screen
        /// </summary>
        public string AlternativeStreamURL_Port { get; set; }

        public string CompleteStreamURL { get; set; }

        public string DataIP1 { get; set; }

        public int DataPort1 { get; set; }

        public bool IsRecording { get; set; }

        public bool IsStreaming { get; set; }

        #region add new list
        private void Child_Fetch(MatrixController.DataAccess.EncodeProfile data, DateTime currentTime, Csla.Data.ObjectContextManager<MatrixController.DataAccess.DCS_TESTEntities> ctx)
        {
            // Only the exact, case-sensitive text "Streaming" sets IsStreaming.
            this.IsStreaming = data.StreamStatus == "Streaming" ? true : false;
            this.EncodeProfileInfo_ID = data.ID;
            // A null Channel gives id 0 and the name "Channel - 0"; channel 5 gives "Channel - 5".
            this.EncodeProfileInfo_Channel_Id = data.Channel == null ? 0 : data.Channel.Value;
            this.EncodeProfileInfo_Channel_Name = string.Format("Channel - {0}", data.Channel == null ? 0 : data.Channel.Value);
            this.EncodeProfileInfo_AlternativesStreamURL = data.AlternativeStreamURL;
            this.EncodedProfileInfo_Channel_FileName = data.FileName;
            this.DataIP1 = data.DataIP1;
            this.DataPort1 = data.DataPort1 == null ? 0 : data.DataPort1.Value;
            this.CompleteStreamURL = data.AlternativeStreamURL;

            bool useLegacyMethod = false;
            #region video source method
            if (!string.IsNullOrEmpty(data.Setting10Val))
            {
                try
                {
                    // Setting10Val holds a camera source id as text. A value that is not a number
                    // throws here and reaches the legacy path through the catch, and an id of zero
                    // or less goes to the legacy path directly.
                    var sourceID = int.Parse(data.Setting10Val);
                    if (sourceID > 0)
                    {
                        // If no source has this id, source is null and the next line throws, which
                        // the catch below also turns into the legacy path.
                        var source = ctx.ObjectContext.CameraStreamSources.Where(item => item.SourceId == sourceID).SingleOrDefault();
                        if (App_Util.Network.IsNetworkStream(source.StreamSource))
                        {
                            
                            this.CompleteStreamURL = source.StreamSource;
                            // Down below on alternatives screen, our kiosk bclient will try to check if this "CompleteStreamURL" is valid stream
                            // If that is the case, this will not be forced to change
                            // The CompleteStreamURL and EncodeProfileInfo_AlternativesStreamURL are used randomly in kiosk bclient logic
                            // So we need to make one of them empty
                            this.EncodeProfileInfo_AlternativesStreamURL = null;


                        }
                        else
                        {
                            useLegacyMethod = true;
                        }
                    }
                    else
                        useLegacyMethod = true;
                }
                catch(Exception ex)
                {
                    // Apparently it fail to fetch video source
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                    // It means it shoudl continue doing legacy method
                    useLegacyMethod = true;
                }
            }
            else
            {
                useLegacyMethod = true;
            }
            #endregion

            #region legacy
            if (useLegacyMethod)
            {
                try
                {
                    this.CompleteStreamURL = string.Concat("udp://@", data.AlternativeStreamURL);

                    // The video-source branch clears this property only as its last step, and the
                    // legacy branch runs only when that step was not reached, so here the property
                    // still equals data.AlternativeStreamURL.
                    if (!string.IsNullOrEmpty(this.EncodeProfileInfo_AlternativesStreamURL))
                    {
                        // With "host:5000" the IP becomes "host" and the port "5000". With no
                        // colon the port stays unset, and with extra colons everything after the
                        // second part is dropped. The port is not trimmed.
                        string[] break_ip_port = this.EncodeProfileInfo_AlternativesStreamURL.Split(':');
                        this.AlternativeStreamURL_IP = break_ip_port[0].Trim();

                        if (break_ip_port.Length > 1)
                            this.AlternativeStreamURL_Port = break_ip_port[1];

                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only written to debug output, and any fields set before it
                    // keep their values.
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                    
                }
            }
            #endregion

            try
            {
                // Both schedule strings are parsed with the current culture. The window includes
                // its start and excludes its end, so with a start of 10:00 and an end of 11:00, a
                // currentTime of 11:00 is not recording. A null or unparsable value sets
                // IsRecording false.
                DateTime startSchedDate = DateTime.Parse(data.ScheduledStartCR);
                DateTime endSchedDate = DateTime.Parse(data.ScheduledEndCR);
                this.IsRecording = (currentTime >= startSchedDate && currentTime < endSchedDate) ? true : false;
            }
            catch (Exception)
            {
                this.IsRecording = false;
            }
        }
        #endregion
    }
}
