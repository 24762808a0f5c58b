using System;
using System.Linq.Expressions;

namespace IxnoLia.UI.Source.Utils
{
    public static class PropertyUtil
    {
        /// <summary>The name of the property an expression reads: f => f.FileName gives "FileName".</summary>
        public static string GetPropertyName<T, TProperty>(Expression<Func<T, TProperty>> property)
        {
            return ((MemberExpression)property.Body).Member.Name;
        }
    }
}
