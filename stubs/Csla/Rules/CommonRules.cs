// Stand-in for CSLA .NET, written from the callers in src/.
using System;

namespace Csla.Rules.CommonRules
{
    /// <summary>Broken when the property's value is below a minimum.</summary>
    [Serializable]
    public class MinValue<T> : IBusinessRule where T : IComparable
    {
        private readonly T _min;

        public MinValue(PropertyInfo<T> primaryProperty, T min)
        {
            PropertyName = primaryProperty.Name;
            _min = min;
        }

        public string PropertyName { get; }

        public string Check(object target)
        {
            var value = (T)BusinessRules.GetValue(target, PropertyName);
            return value.CompareTo(_min) < 0 ? string.Format("{0} can not be less than {1}.", PropertyName, _min) : null;
        }
    }
}
