// Stand-in for CSLA .NET, written from the callers in src/.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Csla
{
    /// <summary>Editable list of child objects; removed children wait in DeletedList until Child_Update.</summary>
    [Serializable]
    public abstract class BusinessBindingListBase<T, C> : BindingList<C>
        where T : BusinessBindingListBase<T, C>
        where C : BusinessBase<C>
    {
        private readonly List<C> _deletedList = new List<C>();

        /// <summary>Removed children that were not new, marked deleted.</summary>
        protected List<C> DeletedList => _deletedList;

        protected override void InsertItem(int index, C item)
        {
            item.MarkAsChild();
            item.SetParent(this);
            base.InsertItem(index, item);
        }

        /// <summary>AddNew() (a grid's new row): a child made by DataPortal.CreateChild, added to the list.</summary>
        protected override object AddNewCore()
        {
            C item = DataPortal.CreateChild<C>();
            Add(item);
            return item;
        }

        protected override void RemoveItem(int index)
        {
            C item = this[index];
            base.RemoveItem(index);
            if (!item.IsNew)
            {
                item.MarkDeleted();
                _deletedList.Add(item);
            }
        }

        protected override void ClearItems()
        {
            while (Count > 0)
                RemoveItem(Count - 1);
        }

        /// <summary>Refuses while a child is not valid (as BusinessBase.Save does); else calls DataPortal_Update and returns this list.</summary>
        public T Save()
        {
            foreach (C child in this)
                if (!child.IsValid)
                    throw new InvalidOperationException("Object is not valid and can not be saved: " + child.BrokenRulesCollection);
            DataPortal_Update();
            return (T)this;
        }

        protected virtual void DataPortal_Update()
        {
            throw new NotSupportedException(GetType().FullName + " does not implement DataPortal_Update.");
        }

        /// <summary>
        /// Child_DeleteSelf(parameters) on each deleted child, then Child_Insert(parameters) on each new child
        /// and Child_Update(parameters) on each dirty one; every child is old afterwards.
        /// </summary>
        protected void Child_Update(params object[] parameters)
        {
            parameters = parameters ?? new object[] { null };
            foreach (C child in _deletedList)
                MethodCaller.Call(child, "Child_DeleteSelf", parameters, true);
            _deletedList.Clear();
            for (int i = 0; i < Count; i++)
            {
                C child = this[i];
                if (child.IsNew)
                    MethodCaller.Call(child, "Child_Insert", parameters, true);
                else if (child.IsDirty)
                    MethodCaller.Call(child, "Child_Update", parameters, true);
                child.MarkOld();
            }
        }
    }
}
