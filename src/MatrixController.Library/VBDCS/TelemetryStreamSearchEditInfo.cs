/*
 * A read-only CSLA object holding one TelemetryStreamSearch_Edits row. The row has two ISCI
 * strings, an EDL position, and six string/frame pairs for the Rec, Edit and SearchIsci in and out
 * points. The CSLA data portal calls Child_Fetch when a parent loads this object as a child, and
 * it copies the entity's columns into the properties. ToString uses reflection to list every
 * non-null property as a name=value line, rounding any value that parses as a number to two
 * decimals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Reflection;

namespace MatrixController.Library.VBDCS
{
    [Serializable()]
    public class TelemetryStreamSearchEditInfo
                        : ReadOnlyBase<TelemetryStreamSearchEditInfo>
    {
        #region Instance Variables

        /// <summary>
        /// Each field backs exactly one public property, and nothing else reads or writes them.
        /// </summary>
        private long _ID;
        private string _Isci;
        private string _SearchIsci;
        private int _EDLPosition;
        private string _RecIn;
        private int _RecInFrame;
        private string _RecOut;
        private int _RecOutFrame;
        private string _EditIn;
        private int _EditInFrame;
        private string _EditOut;
        private int _EditOutFrame;
        private string _SearchIsciIn;
        private int _SearchIsciInFrame;
        private string _SearchIsciOut;
        private int _SearchIsciOutFrame;

        #endregion

        #region Public Properties

        /// <summary>
        /// The setters assign the fields directly without CSLA property helpers, so changing a
        /// value raises no notification and runs no rules.
        /// </summary>
        public long ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        public string Isci
        {
            get { return _Isci; }
            set { _Isci = value; }
        }

        public string SearchIsci
        {
            get { return _SearchIsci; }
            set { _SearchIsci = value; }
        }

        public int EDLPosition
        {
            get { return _EDLPosition; }
            set { _EDLPosition = value; }
        }
        public string RecIn
        {
            get { return _RecIn; }
            set { _RecIn = value; }
        }
        public int RecInFrame
        {
            get { return _RecInFrame; }
            set { _RecInFrame = value; }
        }
        public string RecOut
        {
            get { return _RecOut; }
            set { _RecOut = value; }
        }
        public int RecOutFrame
        {
            get { return _RecOutFrame; }
            set { _RecOutFrame = value; }
        }
        public string EditIn
        {
            get { return _EditIn; }
            set { _EditIn = value; }
        }
        public int EditInFrame
        {
            get { return _EditInFrame; }
            set { _EditInFrame = value; }
        }
        public string EditOut
        {
            get { return _EditOut; }
            set { _EditOut = value; }
        }
        public int EditOutFrame
        {
            get { return _EditOutFrame; }
            set { _EditOutFrame = value; }
        }

        public string SearchIsciIn
        {
            get { return _SearchIsciIn; }
            set { _SearchIsciIn = value; }
        }

        public int SearchIsciInFrame
        {
            get { return _SearchIsciInFrame; }
            set { _SearchIsciInFrame = value; }
        }


        public string SearchIsciOut
        {
            get { return _SearchIsciOut; }
            set { _SearchIsciOut = value; }
        }

        public int SearchIsciOutFrame
        {
            get { return _SearchIsciOutFrame; }
            set { _SearchIsciOutFrame = value; }
        }

        #endregion

        #region Factory Methods
        /// <summary>
        /// Called by the data portal through reflection, which is why it can be private. Each
        /// string column is copied as-is, including null.
        /// </summary>
        private void Child_Fetch(TelemetryStreamSearch_Edits data)
        {
            ID = data.ID;
            Isci = data.Isci;
            SearchIsci = data.SearchIsci;
            // Each nullable numeric column becomes 0 when null, so a missing value and a stored 0
            // look the same afterwards.
            EDLPosition = data.EDLPosition.GetValueOrDefault(0);
            RecIn = data.RecIn;
            RecInFrame = data.RecInFrame.GetValueOrDefault(0);
            RecOut = data.RecOut;
            RecOutFrame = data.RecOutFrame.GetValueOrDefault(0);
            EditIn = data.EditIn;
            EditInFrame = data.EditInFrame.GetValueOrDefault(0);
            EditOut = data.EditOut;
            EditOutFrame = data.EditOutFrame.GetValueOrDefault(0);
            SearchIsciIn = data.SearchIsciIn;
            SearchIsciInFrame = data.SearchIsciInFrame.GetValueOrDefault(0);
            SearchIsciOut = data.SearchIsciOut;
            SearchIsciOutFrame = data.SearchIsciOutFrame.GetValueOrDefault(0);
        }
        #endregion
        public override string ToString()
        {
            var sb = new StringBuilder();
            // Properties are listed in whatever order reflection returns them.
            foreach (PropertyInfo pi in this.GetType().GetProperties())
            {
                // Only null values are skipped. The int and long properties always appear, while
                // the string properties appear only when set.
                if (pi.GetValue(this, null) != null)
                {
                    string valString = pi.GetValue(this, null).ToString();
                    string valFinal = string.Empty;
                    try
                    {
                        // double.Parse uses the current culture. For example, EDLPosition 7 gives
                        // "7" and a string "12.3456" gives "12.35". Text that is not a number
                        // throws FormatException and is printed unchanged by the catch. Math.Round
                        // sends exact ties to the even digit by default.
                        double valNum = double.Parse(valString);
                        valFinal = Math.Round(valNum, 2).ToString();
                    }
                    catch (Exception)
                    {
                        valFinal = valString;
                    }

                    // Each property becomes its own line, so the result ends with a line break.
                    sb.AppendLine(string.Format("{0}={1}", pi.Name, valFinal));
                }
            }
            return sb.ToString();
        }
    }
}
