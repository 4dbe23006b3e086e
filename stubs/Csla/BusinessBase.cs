// Stand-in for CSLA .NET, written from the callers in src/.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using Csla.Rules;

namespace Csla
{
    /// <summary>State the data portal and the lists change on an editable object, whatever its T.</summary>
    internal interface IEditableObjectState
    {
        void MarkOld();
        void MarkNew();
        void MarkAsChild();
        void CheckRules();
    }

    /// <summary>Editable business object with managed properties, rules and new/dirty/deleted/child state.</summary>
    [Serializable]
    public abstract class BusinessBase<T> : IEditableObjectState where T : BusinessBase<T>
    {
        private readonly Dictionary<string, object> _fieldValues = new Dictionary<string, object>();
        private readonly BusinessRules _businessRules;
        private bool _isNew = true;
        private bool _isDirty = true;
        private bool _isDeleted;
        private bool _isChild;

        protected BusinessBase()
        {
            _businessRules = new BusinessRules(this);
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attributes = property.GetCustomAttributes(typeof(ValidationAttribute), true);
                for (int i = 0; i < attributes.Length; i++)
                    _businessRules.AddRule(new DataAnnotationRule(property.DeclaringType, property.Name, i));
            }
            AddBusinessRules();
        }

        /// <summary>Registers a managed property named after the member in the lambda (c => c.Name).</summary>
        protected static PropertyInfo<P> RegisterProperty<P>(Expression<Func<T, object>> propertyLambdaExpression)
        {
            Expression body = propertyLambdaExpression.Body;
            if (body is UnaryExpression unary)
                body = unary.Operand;
            if (!(body is MemberExpression member))
                throw new ArgumentException("The expression must name a property, as in c => c.Name.", nameof(propertyLambdaExpression));
            return new PropertyInfo<P>(member.Member.Name);
        }

        protected P GetProperty<P>(PropertyInfo<P> propertyInfo)
        {
            return _fieldValues.TryGetValue(propertyInfo.Name, out object value) ? (P)value : default(P);
        }

        protected void SetProperty<P>(PropertyInfo<P> propertyInfo, P newValue)
        {
            if (EqualityComparer<P>.Default.Equals(GetProperty(propertyInfo), newValue))
                return;
            // This stub raises no PropertyChanged and checks no write permission, unlike CSLA,
            // whose SetProperty does both.
            _fieldValues[propertyInfo.Name] = newValue;
            _isDirty = true;
            _businessRules.CheckRules(propertyInfo.Name);
        }

        /// <summary>Called once per instance on construction; add rules with BusinessRules.AddRule.</summary>
        protected virtual void AddBusinessRules()
        {
        }

        protected BusinessRules BusinessRules => _businessRules;

        public BrokenRulesCollection BrokenRulesCollection => _businessRules.BrokenRules;

        /// <summary>
        /// Every broken rule counts here, unlike CSLA, where only rules of Error severity make an
        /// object invalid.
        /// </summary>
        public bool IsValid => _businessRules.BrokenRules.Count == 0;
        public bool IsNew => _isNew;
        public bool IsDirty => _isDirty;
        public bool IsDeleted => _isDeleted;
        public bool IsChild => _isChild;

        /// <summary>The list this child was added to.</summary>
        protected object Parent { get; private set; }

        internal void SetParent(object parent) => Parent = parent;

        protected internal void MarkAsChild() => _isChild = true;

        protected internal void MarkOld()
        {
            _isNew = false;
            _isDirty = false;
        }

        internal void MarkNew()
        {
            _isNew = true;
            _isDirty = true;
            _isDeleted = false;
        }

        internal void MarkDeleted()
        {
            _isDeleted = true;
            _isDirty = true;
        }

        /// <summary>Default for DataPortal.CreateChild: checks all rules.</summary>
        protected virtual void Child_Create()
        {
            _businessRules.CheckRules();
        }

        /// <summary>Deleted: DataPortal_DeleteSelf; new: DataPortal_Insert; else DataPortal_Update (found by reflection).</summary>
        public T Save()
        {
            if (_isChild)
                throw new NotSupportedException("A child object can not be saved directly; save the list that holds it.");
            // This stub throws InvalidOperationException, unlike CSLA, which throws
            // Csla.Rules.ValidationException.
            if (!_isDeleted && !IsValid)
                throw new InvalidOperationException("Object is not valid and can not be saved: " + BrokenRulesCollection);
            if (_isDeleted)
            {
                if (!_isNew)
                    MethodCaller.Call(this, "DataPortal_DeleteSelf", new object[0], true);
                MarkNew();
            }
            else
            {
                MethodCaller.Call(this, _isNew ? "DataPortal_Insert" : "DataPortal_Update", new object[0], true);
                MarkOld();
            }
            // This stub returns the same instance, whereas CSLA by default returns a copy made
            // through the data portal.
            return (T)this;
        }

        void IEditableObjectState.MarkOld() => MarkOld();
        void IEditableObjectState.MarkNew() => MarkNew();
        void IEditableObjectState.MarkAsChild() => MarkAsChild();
        void IEditableObjectState.CheckRules() => _businessRules.CheckRules();
    }
}
