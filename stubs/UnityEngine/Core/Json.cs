/* Stand-in for the Unity engine: JsonUtility.ToJson, which writes an object's serialized fields
   (the public ones) as JSON; a plain value gives "{}". */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            if (obj.GetType().IsPrimitive || obj is string || obj is Enum) return "{}";
            WriteObject(sb, obj);
            return sb.ToString();
        }

        static void WriteObject(StringBuilder sb, object obj)
        {
            sb.Append('{');
            bool first = true;
            var stop = obj is Object ? typeof(Object) : typeof(object);
            var types = new System.Collections.Generic.List<Type>();
            for (var t = obj.GetType(); t != null && t != stop && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType) types.Insert(0, t);
            foreach (var f in types.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
            {
                // Only public fields are written. Unity also writes private fields marked
                // [SerializeField], and it requires a nested class value to be [Serializable],
                // which is not checked here.
                if (!f.IsPublic || f.IsNotSerialized || f.IsInitOnly) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(f.Name).Append("\":");
                WriteValue(sb, f.GetValue(obj));
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case string s: sb.Append('"').Append(s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")).Append('"'); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case Enum e: sb.Append(Convert.ToInt64(e)); break;
                case Object o: sb.Append("{\"instanceID\":").Append(o.GetInstanceID()).Append('}'); break;
                case IFormattable n when v.GetType().IsPrimitive: sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); break;
                case IEnumerable list:
                    sb.Append('[');
                    bool first = true;
                    foreach (var e in list) { if (!first) sb.Append(','); first = false; WriteValue(sb, e); }
                    sb.Append(']');
                    break;
                default: WriteObject(sb, v); break;
            }
        }
    }
}
