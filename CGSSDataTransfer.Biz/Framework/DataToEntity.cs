using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace shareFunction01
{
    public static class DataToEntity
    {
        /// <summary>
        /// One T a row, each writable property filled from the column of the same name (case-insensitive);
        /// DBNull is skipped, numbers, dates and Nullable types are converted.
        /// </summary>
        public static List<T> ToList<T>(DataTable table) where T : new()
        {
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
            var list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                T item = new T();
                foreach (var p in props)
                {
                    int col = table.Columns.IndexOf(p.Name);
                    if (col < 0 || row[col] == DBNull.Value)
                        continue;
                    Type target = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    p.SetValue(item, target.IsInstanceOfType(row[col]) ? row[col] : Convert.ChangeType(row[col], target));
                }
                list.Add(item);
            }
            return list;
        }
    }
}
