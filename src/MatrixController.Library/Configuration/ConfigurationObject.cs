/*
 * Holds one configuration entry (a key, a value and a status flag) as a CSLA child object that is
 * only loaded and saved through its parent. Child_Fetch fills the three values from its arguments,
 * and Child_Update writes nothing.
 */
using System;
using Csla;

namespace MatrixController.Library.Configuration
{
    [Serializable]
    public class ConfigurationObject : BusinessBase<ConfigurationObject>
    {
        #region Properties

        public static readonly PropertyInfo<string> KeyProperty = RegisterProperty<string>(c => c.Key);
        public string Key
        {
            get { return GetProperty<string>(KeyProperty); }
            set { SetProperty<string>(KeyProperty, value); }
        }

        public static readonly PropertyInfo<string> ValueProperty = RegisterProperty<string>(c => c.Value);
        public string Value
        {
            get { return GetProperty<string>(ValueProperty); }
            set { SetProperty<string>(ValueProperty, value); }
        }

        public static readonly PropertyInfo<bool> StatusProperty = RegisterProperty<bool>(c => c.Status);
        public bool Status
        {
            get { return GetProperty<bool>(StatusProperty); }
            set { SetProperty<bool>(StatusProperty, value); }
        }

        #endregion

        #region Data Access

        private ConfigurationObject()
        {
            // Marking the object as a child means it is saved only through its parent, which calls
            // Child_Fetch and Child_Update on it.
            MarkAsChild();
        }

        private void Child_Fetch(string key, string value, bool status)
        {
            Key = key;
            Value = value;
            Status = status;
            // SetProperty marks the object dirty, so MarkOld must run after the assignments;
            // without it, a freshly loaded entry would count as new and changed.
            MarkOld();
        }

        private void Child_Update()
        {
            // the configuration is written back by ConfigurationObjects.ToString()
        }

        #endregion
    }
}
