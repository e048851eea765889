// Stand-in for the YAXLib XML serializer (not served by any registry here). It holds only what
// XmlFormat.cs calls and serializes for real, by reflection:
// - a List<T> becomes ListOfT holding one element per item, named after the item's type;
// - properties are written in declaration order, renamed by YAXSerializeAs;
// - YAXAttributeForClass writes the value as an attribute of the object's own element,
//   YAXAttributeFor("X") as an attribute of the element X;
// - a list property becomes a wrapper element holding its items, an empty element when it has none or is null;
// - null properties are kept as empty elements, null attribute values are left out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace YAXLib
{
    /// <summary>
    /// Unlike YAXLib, whose serializer applies the Options set on YAXSerializableType, this stub
    /// never reads them: it always writes null properties as empty elements and leaves null
    /// attribute values out.
    /// </summary>
    public enum YAXSerializationOptions
    {
        SerializeNullObjects = 0
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class YAXSerializableTypeAttribute : Attribute
    {
        public YAXSerializationOptions Options { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class YAXAttributeForClassAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class YAXAttributeForAttribute : Attribute
    {
        public YAXAttributeForAttribute(string parent) { Parent = parent; }
        public string Parent { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
    public class YAXSerializeAsAttribute : Attribute
    {
        public YAXSerializeAsAttribute(string serializeAs) { SerializeAs = serializeAs; }
        public string SerializeAs { get; }
    }

    public class YAXSerializer
    {
        private readonly Type type;

        public YAXSerializer(Type type) { this.type = type; }

        public void Serialize(object obj, XmlWriter writer)
        {
            WriteElement(writer, ElementName(type), obj, type);
        }

        private static string ElementName(Type t)
        {
            Type item = ListItemType(t);
            if (item != null)
                return "ListOf" + ElementName(item);
            var alias = t.GetCustomAttribute<YAXSerializeAsAttribute>();
            return alias != null ? alias.SerializeAs : t.Name;
        }

        private static Type ListItemType(Type t)
        {
            if (t == typeof(string))
                return null;
            var list = t.GetInterfaces().Concat(new[] { t })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return list?.GetGenericArguments()[0];
        }

        private static string MemberName(PropertyInfo p)
        {
            var alias = p.GetCustomAttribute<YAXSerializeAsAttribute>();
            return alias != null ? alias.SerializeAs : p.Name;
        }

        private static string Text(object value)
        {
            return value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
        }

        private static void WriteElement(XmlWriter writer, string name, object value, Type declared)
        {
            writer.WriteStartElement(name);
            Type t = value?.GetType() ?? declared;
            Type itemType = ListItemType(t);
            if (itemType != null)
            {
                foreach (object item in (IEnumerable)value ?? new object[0])
                    WriteElement(writer, ElementName(item?.GetType() ?? itemType), item, itemType);
                writer.WriteEndElement();
                return;
            }
            if (value == null)
            {
                writer.WriteEndElement();
                return;
            }
            if (t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t.IsEnum)
            {
                writer.WriteString(Text(value));
                writer.WriteEndElement();
                return;
            }

            var props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
            foreach (var p in props.Where(p => p.IsDefined(typeof(YAXAttributeForClassAttribute))))
                WriteAttribute(writer, MemberName(p), p.GetValue(value));

            foreach (var p in props.Where(p => !p.IsDefined(typeof(YAXAttributeForClassAttribute)) && !p.IsDefined(typeof(YAXAttributeForAttribute))))
            {
                string name2 = MemberName(p);
                object v = p.GetValue(value);
                var attributes = props.Where(a => a.GetCustomAttribute<YAXAttributeForAttribute>()?.Parent == name2).ToList();
                if (attributes.Count == 0 || ListItemType(p.PropertyType) != null)
                {
                    WriteElement(writer, name2, v, p.PropertyType);
                    continue;
                }
                writer.WriteStartElement(name2);
                foreach (var a in attributes)
                    WriteAttribute(writer, MemberName(a), a.GetValue(value));
                if (v != null)
                    writer.WriteString(Text(v));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void WriteAttribute(XmlWriter writer, string name, object value)
        {
            if (value != null)
                writer.WriteAttributeString(name, Text(value));
        }
    }
}
