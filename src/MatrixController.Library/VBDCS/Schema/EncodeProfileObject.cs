/*
 * Carries encode-profile values as settable properties with no logic or validation: integer ID and
 * Channel, two setting strings, status and production flags, an alternative stream URL, and
 * BaseISCI.
 */
using System;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Windows.Forms;
using Csla;
using Csla.Data;
using MatrixController;



namespace MatrixController.Library.VBDCS.Schema
{
    public class EncodeProfileObject
    {
        public int ID { get; set; }
        public int Channel { get; set;}
        public string Setting10Val { get; set; }
        public string Setting1Val { get; set; }
        public Boolean StreamStatus { get; set; }
        public string AlternativeStreamURL { get; set; }
        public string BaseISCI { get; set; }
        public Boolean Production { get; set; }

    }

}
