// Stand-in for Chilkat.JsonObject (the Chilkat .NET library is not served here): only the members
// that DDCDropBox calls, handing the JSON itself on to Newtonsoft.Json. Paths are dotted member
// names, with "[n]" array indexes, "[i]" standing for the I property, and quoted member names such
// as entries[i].".tag".
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    public class JsonObject
    {
        private JObject root = new JObject();

        public JsonObject()
        {
            EmitCompact = true;
        }

        public int I { get; set; }

        public bool EmitCompact { get; set; }

        public bool AppendString(string name, string value)
        {
            root.Add(name, value);
            return true;
        }

        public bool AppendBool(string name, bool value)
        {
            root.Add(name, value);
            return true;
        }

        public bool UpdateString(string jsonPath, string value)
        {
            return Update(jsonPath, new JValue(value));
        }

        public bool UpdateBool(string jsonPath, bool value)
        {
            return Update(jsonPath, new JValue(value));
        }

        public string Emit()
        {
            return root.ToString(EmitCompact ? Formatting.None : Formatting.Indented);
        }

        public bool EmitSb(StringBuilder sb)
        {
            return sb.Append(Emit());
        }

        public bool Load(string json)
        {
            try
            {
                // Timestamps stay the strings that the server sent.
                using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    root = JObject.Load(reader);
                }
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (System.ArgumentNullException)
            {
                return false;
            }
        }

        /// <summary>
        /// The number of elements of the array at the path, or -1 where there is none.
        /// </summary>
        public int SizeOfArray(string jsonPath)
        {
            JArray array = Find(jsonPath) as JArray;
            return array == null ? -1 : array.Count;
        }

        public string StringOf(string jsonPath)
        {
            JValue value = Find(jsonPath) as JValue;
            if (value == null)
            {
                return null;
            }
            return value.Type == JTokenType.String ? (string)value.Value : value.ToString(Formatting.None);
        }

        public bool BoolOf(string jsonPath)
        {
            JValue value = Find(jsonPath) as JValue;
            return value != null && value.Type == JTokenType.Boolean && (bool)value.Value;
        }

        public int IntOf(string jsonPath)
        {
            JValue value = Find(jsonPath) as JValue;
            int number;
            return value != null && int.TryParse(StringOf(jsonPath), out number) ? number : 0;
        }

        private JToken Find(string jsonPath)
        {
            JToken token = root;
            foreach (object step in Steps(jsonPath))
            {
                if (step is string)
                {
                    JObject obj = token as JObject;
                    token = obj == null ? null : obj[(string)step];
                }
                else
                {
                    JArray array = token as JArray;
                    int index = (int)step;
                    token = array == null || index < 0 || index >= array.Count ? null : array[index];
                }
                if (token == null)
                {
                    return null;
                }
            }
            return token;
        }

        /// <summary>
        /// Sets the value at the path, creating the objects and arrays that are missing on the way.
        /// </summary>
        private bool Update(string jsonPath, JValue value)
        {
            List<object> steps = Steps(jsonPath);
            JToken token = root;
            for (int n = 0; n < steps.Count; n++)
            {
                bool last = n == steps.Count - 1;
                JToken next = last ? (JToken)value : (steps[n + 1] is string ? (JToken)new JObject() : new JArray());
                if (steps[n] is string)
                {
                    JObject obj = (JObject)token;
                    string name = (string)steps[n];
                    if (last || obj[name] == null)
                    {
                        obj[name] = next;
                    }
                    token = obj[name];
                }
                else
                {
                    JArray array = (JArray)token;
                    int index = (int)steps[n];
                    while (array.Count <= index)
                    {
                        array.Add(JValue.CreateNull());
                    }
                    if (last || array[index].Type == JTokenType.Null)
                    {
                        array[index] = next;
                    }
                    token = array[index];
                }
            }
            return true;
        }

        /// <summary>
        /// Splits a path into member names (strings) and array indexes (ints).
        /// </summary>
        private List<object> Steps(string jsonPath)
        {
            List<object> steps = new List<object>();
            int pos = 0;
            while (pos < jsonPath.Length)
            {
                if (jsonPath[pos] == '.')
                {
                    pos++;
                }
                else if (jsonPath[pos] == '[')
                {
                    int close = jsonPath.IndexOf(']', pos);
                    string index = jsonPath.Substring(pos + 1, close - pos - 1);
                    steps.Add(index == "i" ? I : int.Parse(index));
                    pos = close + 1;
                }
                else if (jsonPath[pos] == '"')
                {
                    int close = jsonPath.IndexOf('"', pos + 1);
                    steps.Add(jsonPath.Substring(pos + 1, close - pos - 1));
                    pos = close + 1;
                }
                else
                {
                    int end = jsonPath.IndexOfAny(new[] { '.', '[' }, pos);
                    if (end < 0)
                    {
                        end = jsonPath.Length;
                    }
                    steps.Add(jsonPath.Substring(pos, end - pos));
                    pos = end;
                }
            }
            return steps;
        }
    }
}
