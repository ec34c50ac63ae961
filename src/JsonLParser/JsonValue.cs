/*
 * Represents one node of a parsed tree, tagged by Type: a number, flag or text is kept in value,
 * object members in items and array elements in array. The parsing constructor reads from a
 * JsonParser and recurses through readArray and readObject, building child nodes on the same
 * cursor. Callers read values through typed getters that convert between kinds, and they navigate
 * or build the tree with dotted and bracketed paths in Get and Add, which create missing
 * containers along the way. SetFrom merges one tree into another by reference, and ToString writes
 * compact text back using escape and formatNumber.
 */
namespace JsonLParser
{
    public class JsonValue
    {
        /// <summary>
        /// Type of the json value.
        /// </summary>
        public enum JsonType
        {
            TYPE_NULL = 1,
            TYPE_NUMBER = 2,
            TYPE_BOOLEAN = 3,
            TYPE_STRING = 4,
            TYPE_OBJECT = 5,
            TYPE_ARRAY = 6
        }

        /// <summary>
        /// Members of an OBJECT node. SortedDictionary keeps the keys sorted, so written text lists
        /// members by key rather than in input order, and a repeated key keeps only its last value.
        /// </summary>
        protected System.Collections.Generic.SortedDictionary<string, JsonValue> items;
        /// <summary>
        /// Elements of an ARRAY node, kept in insertion order.
        /// </summary>
        protected System.Collections.Generic.List<JsonValue> array;
        /// <summary>
        /// Boxed double, bool or string for the scalar kinds. The getters cast it according to
        /// Type, so Type and value must be changed together.
        /// </summary>
        protected object value;
        protected JsonType Type;

        // construction from a JsonParser
        public JsonValue(JsonParser parser)
        {
            // The first non-whitespace character picks the kind. It is left unread, and the
            // specific reader consumes it itself.
            char curr = parser.skipWhitespace();
            switch (curr)
            {
                case '"':
                    value = readString(parser);
                    Type = JsonType.TYPE_STRING;
                    break;
                case '[':
                    Type = JsonType.TYPE_ARRAY;
                    readArray(parser);
                    break;
                case '{':
                    Type = JsonType.TYPE_OBJECT;
                    readObject(parser);
                    break;
                // At the end of input nothing is consumed and the node becomes NULL, so empty text
                // parses to NULL.
                case '\0':
                    Type = JsonType.TYPE_NULL;
                    break;
                default:
                    // Signs and digits go to readNumber. Any other character goes to readWord,
                    // which accepts only its keywords and throws on anything else.
                    if ((curr >= '0' && curr <= '9') || curr == '-' || curr == '+')
                    {
                        value = infinity(readNumber(parser));
                        Type = JsonType.TYPE_NUMBER;
                    }
                    else
                    {
                        readWord(parser);
                    }

                    break;
            }
        }

        /// <summary>
        /// Construction default.
        /// </summary>
        public JsonValue()
        {
            Type = JsonType.TYPE_NULL;
            value = null;
        }

        /// <summary>
        /// Construction of a value of type BOOLEAN.
        /// </summary>
        public JsonValue(bool value)
        {
            Type = JsonType.TYPE_BOOLEAN;
            this.value = value;
        }

        /// <summary>
        /// Construction of a value of type NUMBER.
        /// </summary>
        public JsonValue(double value)
        {
            Type = JsonType.TYPE_NUMBER;
            this.value = value;
        }

        /// <summary>
        /// Construction of a value of type STRING.
        /// </summary>
        public JsonValue(string value)
        {
            // A null string makes a NULL node rather than a STRING that holds null.
            Type = value != null ? JsonType.TYPE_STRING : JsonType.TYPE_NULL;
            this.value = value;
        }

        #region StaticFunctions

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonValue CreateArray()
        {
            JsonValue jValue = new JsonValue();
            jValue.Type = JsonType.TYPE_ARRAY;
            jValue.array = new System.Collections.Generic.List<JsonValue>();
            return jValue;
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonValue CreateArray(params object[] items)
        {
            JsonValue jValue = new JsonValue();
            jValue.Type = JsonType.TYPE_ARRAY;
            jValue.array = new System.Collections.Generic.List<JsonValue>();
            // Each argument becomes one element, converted by setArrObj, so CreateArray(1, "x",
            // null) gives [1,"x",null].
            jValue.setArrObj(items);
            return jValue;
        }

        public static JsonValue CreateObject()
        {
            JsonValue jValue = new JsonValue();
            jValue.Type = JsonType.TYPE_OBJECT;
            jValue.items = new System.Collections.Generic.SortedDictionary<string, JsonValue>();
            return jValue;
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonValue CreateObject(params object[] items)
        {
            JsonValue jValue = new JsonValue();
            jValue.Type = JsonType.TYPE_OBJECT;
            jValue.items = new System.Collections.Generic.SortedDictionary<string, JsonValue>();
            // Arguments are read as key, value pairs: CreateObject("a", 1, "b", true) gives
            // {"a":1,"b":true}, and an odd count leaves the last key with a NULL value.
            jValue.setArrObj(items);
            return jValue;
        }
        #endregion

        #region ValueAccessing
        /// <summary>
        /// Compatible interface
        /// </summary>
        public bool GetBoolean()
        {
            // A number is true only when it is above zero, so -1 gives false; a NULL node gives
            // false.
            switch (Type)
            {
                case JsonType.TYPE_NUMBER:
                    return (double)value > 0;
                case JsonType.TYPE_BOOLEAN:
                    return (bool)value;
                case JsonType.TYPE_ARRAY:
                    return array.Count != 0;
                case JsonType.TYPE_OBJECT:
                    return items.Count != 0;
                case JsonType.TYPE_STRING:
                    {
                        // The lowercased text must match true, on or 1, so "ON" gives true and
                        // "yes" gives false.
                        string s = ((string)value).ToLower();
                        return s == "true" || s == "on" || s == "1";
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static bool GetBoolean(JsonValue baseValue, bool defValue)
        {
            // The default is used only for a missing reference; a present NULL node still returns
            // false.
            if (baseValue == null) return defValue;
            return baseValue.GetBoolean();
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public JsonType GetType()
        {
            return Type;
        }
        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonType GetType(JsonValue baseValue)
        {
            if (baseValue == null) return JsonValue.JsonType.TYPE_NULL;
            return baseValue.Type;
        }


        /// <summary>
        /// Compatible interface
        /// </summary>
        public int GetCount()
        {
            return Count;
        }

        public int Count
        {
            get
            {
                // Scalars and NULL report 0 because they hold no children.
                switch (Type)
                {
                    case JsonType.TYPE_OBJECT:
                        return items.Count;
                    case JsonType.TYPE_ARRAY:
                        return array.Count;
                }

                return 0;
            }
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static int GetCount(JsonValue baseValue)
        {
            if (baseValue == null) return 0;
            return baseValue.GetCount();
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public double GetNumber()
        {
            double val;
            // false and NULL give 0, true gives 1, containers give their child count, and text is
            // parsed.
            switch (Type)
            {
                case JsonType.TYPE_NUMBER:
                    return (double)value;
                case JsonType.TYPE_BOOLEAN:
                    return (bool)value ? 1 : 0;
                case JsonType.TYPE_ARRAY:
                    return array.Count;
                case JsonType.TYPE_OBJECT:
                    return items.Count;
                case JsonType.TYPE_STRING:
                {
                    var strVal = (string)value;
                    // NumberStyles.Any with the invariant culture also accepts surrounding spaces
                    // and thousands commas, so "1,000" gives 1000. An exact MaxValue or MinValue
                    // then becomes an infinity.
                    if (double.TryParse(strVal, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out val))
                    {
                        return infinity(val);
                    }
                    else
                    {
                        // Text the parse rejects is matched ignoring case: nan and the infinity
                        // words map to their double values, and true and on map to 1.
                        if (string.Equals(strVal, "nan", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return double.NaN;
                        }

                        if (string.Equals(strVal, "infinity", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return double.PositiveInfinity;
                        }

                        if (string.Equals(strVal, "+infinity", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return double.PositiveInfinity;
                        }

                        if (string.Equals(strVal, "-infinity", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return double.NegativeInfinity;
                        }

                        if (string.Equals(strVal, "true", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return 1;
                        }

                        if (string.Equals(strVal, "on", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return 1;
                        }
                    }
                }

                    break;
            }

            // Unrecognised text such as "false" or "abc", and a NULL node, fall through to 0.
            return 0;

        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static double GetNumber(JsonValue baseValue, double defValue)
        {
            // The default is used only when the reference is null, not for a NULL node.
            if (baseValue == null) return defValue;
            return baseValue.GetNumber();
        }


        /// <summary>
        /// Compatible interface
        /// </summary>
        public string GetString()
        {
            switch (Type)
            {
                case JsonType.TYPE_NUMBER:
                    // Numbers go through formatNumber, so 1/3 comes back as "0.3333333333333333".
                    return formatNumber((double)value);
                case JsonType.TYPE_BOOLEAN:
                    return (bool)value ? "true" : "false";
                case JsonType.TYPE_ARRAY:
                    // Containers give the fixed words array or object, not their content; ToString
                    // gives their text form.
                    return "array";
                case JsonType.TYPE_OBJECT:
                    return "object";
                case JsonType.TYPE_STRING:
                    return (string)value;
            }

            // A NULL node gives an empty string.
            return "";
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static string GetString(JsonValue baseValue, string defValue)
        {
            if (baseValue == null) return defValue;
            return baseValue.GetString();
        }
        #endregion
        #region JsonToText
        private static char hexNibble(int x)
        {
            // Keeps the low four bits, then maps 0–9 to '0'–'9' (48 + x) and 10–15 to 'a'–'f' (87
            // + 10 = 97, which is 'a').
            x &= 15;
            return x < 10 ? (char)(48 + x) : (char)(87 + x);
        }
        /// <summary>
        /// Appends text in quoted-string form without the surrounding quotes. Quote, slash and
        /// backslash get a backslash, and the named control characters get their short escapes.
        /// </summary>
        public static void escape(System.Text.StringBuilder buffer, string text)
        {
            for (int i = 0; i < text.Length; ++i)
            {
                char ch = text[i];
                switch (ch)
                {
                    case '"':
                    case '/':
                    case '\\':
                        buffer.Append('\\').Append(ch);
                        continue;
                    case '\b':
                        buffer.Append('\\').Append('b');
                        continue;
                    case '\t':
                        buffer.Append('\\').Append('t');
                        continue;
                    case '\r':
                        buffer.Append('\\').Append('r');
                        continue;
                    case '\n':
                        buffer.Append('\\').Append('n');
                        continue;
                    case '\f':
                        buffer.Append('\\').Append('f');
                        continue;
                }

                if ((ch >= ' ' && ch < 0x80) || (ch >= 0xa0 && ch < 0x250))
                {
                    buffer.Append(ch);
                }
                else
                {
                    // Shifting by 12, 8, 4 and 0 and masking in hexNibble gives the four hex
                    // digits from high to low.
                    buffer.Append('\\').Append('u').Append(hexNibble(ch >> 12)).Append(hexNibble(ch >> 8))
                        .Append(hexNibble(ch >> 4)).Append(hexNibble(ch));
                }
            }
        }

        /// <summary>
        /// Writes compact text with no spaces or line breaks and recurses into children. Objects
        /// come out in sorted key order because items is sorted.
        /// </summary>
        public void ToString(System.Text.StringBuilder buffer)
        {
            switch (Type)
            {
                case JsonType.TYPE_NUMBER:
                    buffer.Append(formatNumber((double)value));
                    break;
                case JsonType.TYPE_BOOLEAN:
                    buffer.Append((bool)value ? "true" : "false");
                    break;
                case JsonType.TYPE_ARRAY:
                    buffer.Append('[');
                    for (int i = 0; i < array.Count; ++i)
                    {
                        if (i > 0)
                        {
                            buffer.Append(',');
                        }

                        array[i].ToString(buffer);
                    }

                    buffer.Append(']');
                    break;
                case JsonType.TYPE_OBJECT:
                {
                    buffer.Append('{');
                    bool next = true;

                    foreach (var item in items)
                    {
                        if (!next)
                        {
                            buffer.Append(',');
                        }
                        else
                        {
                            next = false;
                        }

                        buffer.Append('"');
                        escape(buffer, item.Key);
                        buffer.Append('"').Append(':');
                        item.Value.ToString(buffer);
                    }

                    buffer.Append('}');
                    break;
                }
                case JsonType.TYPE_STRING:
                    buffer.Append('"');
                    escape(buffer, (string)value);
                    buffer.Append('"');
                    break;
                default:
                    // NULL, and any other kind, writes the null keyword.
                    buffer.Append("null");
                    break;
            }
        }


        /// <summary>
        /// Convert json value to json text.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder buffer = new System.Text.StringBuilder();
            ToString(buffer);
            return buffer.ToString();
        }

        #endregion

        #region Items_Array

        /// <summary>
        /// 階層的な表現文字列から要素の場所を探索する
        /// </summary>
        private static int nextDelimiter(string name, int index, out char delimiter)
        {
            // Scans from index for the next '.' or '[' and returns its position together with the
            // delimiter; at the end it returns name.Length and '\0'. For "a.b[0]", starting from 0
            // gives 1 and '.', and starting from 2 gives 3 and '['.
            char ch;
            for (; ; index++)
            {
                if (index >= name.Length)
                {
                    delimiter = '\0';
                    return index;
                }

                ch = name[index];
                if (ch == '.' || ch == '[')
                {
                    delimiter = ch;
                    return index;
                }
            }
        }


        #region Get

        /// <summary>
        /// Gets a json value from name
        /// </summary>
        public JsonValue Get(string name)
        {
            // Walks a path one segment at a time from this node. For "list[1].x", "list" is looked
            // up, "[1]" selects element 1, the period is skipped, and "x" is looked up in that
            // element. Any missing step returns null.
            char delimiter = '\0';
            int delimiterPos = nextDelimiter(name, 0, out delimiter);

            // ピリオドも括弧も含まれていなければ、親オブジェクトから直接取得する
            if (delimiter == '\0')
            {
                // A plain name is a direct member lookup, so a key with no period or bracket never
                // goes through the walk.
                return getItem(name);
            }

            int index = 0;
            JsonValue item = this;
            while (true)
            {
                // The segment is empty when the path starts with '[' or when a bracket follows a
                // period; the current node is then kept, so "[0].x" indexes this node itself.
                string nameStr = index < name.Length ? name.Substring(index, delimiterPos - index) : string.Empty;
                if (!string.IsNullOrEmpty(nameStr))
                {
                    item = item.getItem(nameStr);
                }

                if (item == null)
                {
                    return null;
                }

                switch (delimiter)
                {
                    // .の場合は終端以外ならば、単に読み飛ばし
                    // もしくは終端ならば、親Objectから取得する
                    case '.':
                        index = delimiterPos + 1;
                        delimiterPos = nextDelimiter(name, index, out delimiter);
                        break;
                    // [の場合は終端以外ならば、そこは配列と見なす。
                    // 残りの[]の中の値を順次valueに置き換える。
                    // もしくは終端ならば、親Arrayから取得する
                    case '[':
                        index = delimiterPos + 1;
                        // With no closing bracket, IndexOf returns -1, which is below index, so
                        // the lookup gives null.
                        delimiterPos = name.IndexOf(']', index);
                        if (delimiterPos < index)
                        {
                            return null;
                        }
                        else
                        {
                            int nIndex = 0;
                            // Empty brackets select element 0, and "$" selects the last element.
                            // On an empty array that index is -1, which Get(int) turns into null.
                            if (delimiterPos > index)
                            {
                                var indexStr = name.Substring(index, delimiterPos - index);
                                if (indexStr == "$")
                                {
                                    nIndex = item.Count - 1;
                                }
                                else
                                {
                                    // Text other than digits or "$" makes int.Parse throw
                                    // FormatException instead of returning null.
                                    nIndex = int.Parse(indexStr);
                                }
                            }

                            item = item.Get(nIndex);
                            if (item == null)
                            {
                                return null;
                            }

                            // Skips the ']' and the character after it, which must be a period for
                            // the walk to continue. If the path ends, or anything else follows,
                            // the element reached so far is returned.
                            index = delimiterPos + 2;
                            delimiterPos = index;
                            if (index >= name.Length)
                            {
                                return item;
                            }
                            else
                            {
                                if (name[index - 1] != '.')
                                {
                                    return item;
                                }

                                delimiterPos = nextDelimiter(name, index, out delimiter);
                            }

                            break;
                        }

                    default:
                        // The end of the path returns the last node found.
                        return item;
                }
            }
        }

        /// <summary>
        /// Exact key lookup with no path parsing; it gives null for a missing key or for a node
        /// without members.
        /// </summary>
        public JsonValue getItem(string name)
        {
            JsonValue ret;
            if (items == null || !items.TryGetValue(name, out ret))
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// インデクサ
        /// </summary>
        public JsonValue this[string name]
        {
            get { return Get(name); }
            // Setting goes through Add, so an assignment such as node["a.b"] = v first creates the
            // missing object a.
            set { Add(name, value); }
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonValue Get(JsonValue baseValue, string name)
        {
            if (baseValue == null) return null;
            return baseValue.Get(name);
        }

        /// <summary>
        /// Gets json value from index
        /// </summary>
        public JsonValue Get(int index)
        {
            JsonValue ret = null;
            // Returns null for non-arrays and for indexes outside 0..Count-1 instead of throwing.
            if (Type == JsonType.TYPE_ARRAY && array != null && index >= 0 && index < array.Count)
            {
                ret = array[index];
            }

            return ret;
        }

        public string[] GeyKeys()
        {
            // Returns a copy of the keys in sorted order; other kinds give an empty array.
            if (Type == JsonType.TYPE_OBJECT)
            {
                return System.Linq.Enumerable.ToArray(items.Keys);
            }
            else
            {
                return new string[] { };
            }
        }

        /// <summary>
        /// インデクサ
        /// </summary>
        public JsonValue this[int index]
        {
            get { return Get(index); }
            set
            {
                // A null assignment stores a NULL node, so the elements set here are never null
                // references.
                if (value == null)
                {
                    value = new JsonValue();
                }

                if (Type == JsonType.TYPE_ARRAY)
                {
                    // An index in range replaces that element, and any other index, negative ones
                    // included, appends at the end; on a non-array nothing happens.
                    if (index >= 0 && index < array.Count)
                    {
                        array[index] = value;
                    }
                    else
                    {
                        array?.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonValue Get(JsonValue baseValue, int index)
        {
            if (baseValue == null) return null;
            return baseValue.Get(index);
        }

        /// <summary>
        /// Add value to Json.[jsonValue.Add(new JsonValue(value));]
        /// </summary>
        public JsonValue Add(string name, JsonValue value)
        {
            // Builds the path from this node and creates missing containers: in "a.b" a missing a
            // becomes an object, and in "a[]" a missing a becomes an array. It returns this node,
            // except when a path ends in a period or a bracket; it then returns the container the
            // value was appended to.
            if (value == null)
            {
                value = new JsonValue();
            }

            // An empty or null name appends the value as an array element of this node.
            if (!string.IsNullOrEmpty(name))
            {
                char delimiter;
                int delimiterPos = nextDelimiter(name, 0, out delimiter);
                if (delimiter == '\0')
                {
                    // With no delimiters the value is stored directly under the key and replaces
                    // any earlier value.
                    addItem(name, value);
                    return this;
                }
                else
                {
                    JsonValue item = this;
                    int index = 0;
                    for (;;)
                    {
                        var nameStr = name.Substring(index, delimiterPos - index);

                        // 終端ならば、親が配列の場合はオブジェクトとして末尾に追加し、それ以外は親に加える
                        if (delimiter == '\0')
                        {
                            // This is the last segment. If the current node is an array, the value
                            // is wrapped in a new one-member object and appended. For example,
                            // "list[5].x" on a two-element list keeps the list, because index 5 is
                            // out of range, and appends {"x": value}.
                            if (item != null && item.Type == JsonType.TYPE_ARRAY)
                            {
                                item.Add(CreateObject(nameStr, value));
                            }
                            else
                            {
                                item?.Add(nameStr, value);
                            }

                            return this;
                        }
                        else
                        {
                            // The segment holds no delimiter, so Get here is a direct lookup. A
                            // missing child becomes an array when a bracket follows and an object
                            // otherwise, and it is attached before the walk moves into it.
                            JsonValue subItem = item?.Get(nameStr);
                            if (subItem == null)
                            {
                                if (!string.IsNullOrEmpty(nameStr))
                                {
                                    subItem = (delimiter == '[' ? CreateArray() : CreateObject());
                                    item?.Add(nameStr, subItem);
                                }
                            }

                            if (subItem != null)
                            {
                                item = subItem;
                            }
                        }

                        // .の場合は終端以外ならば、単に読み飛ばし
                        // もしくは終端ならば、親Objectに加える
                        if (delimiter == '.')
                        {
                            // A trailing period, as in "a.", appends the value to the node reached
                            // and makes that node an array if it is not one.
                            index = delimiterPos + 1;
                            if (index >= name.Length)
                            {
                                return item?.Add(value);
                            }
                            else
                            {
                                delimiterPos = nextDelimiter(name, index, out delimiter);
                            }
                        }
                        // [の場合は終端以外ならば、そこは配列と見なす。
                        // 残りの[]の中の値を順次valueに置き換える。
                        // もしくは終端ならば、親Arrayに加える
                        else
                        {
                            if (delimiter == '[')
                            {
                                index = delimiterPos + 1;
                                delimiterPos = name.IndexOf(']', index);
                                // A missing ']' stops the walk without adding anything.
                                if (delimiterPos < index)
                                {
                                    return this;
                                }
                                else
                                {
                                    if (delimiterPos > index)
                                    {
                                        var indexStr = name.Substring(index, delimiterPos - index);
                                        // "$" moves to the last element of a non-empty array; on
                                        // an empty one the container stays current.
                                        if (indexStr == "$")
                                        {
                                            if (item?.Count > 0)
                                            {
                                                item = item[item.Count - 1];
                                            }
                                        }
                                        else
                                        {
                                            // For an array, an index below Count moves to that
                                            // element. A larger index keeps the container current,
                                            // so the value is added to the container itself.
                                            int i = (int.Parse(indexStr));
                                            if (item != null && i < item.Count)
                                            {
                                                item = item[i];
                                            }
                                        }
                                    }

                                    index = delimiterPos + 1;
                                    if (index >= name.Length)
                                    {
                                        // A path ending at ']' appends to the node reached.
                                        // "list[]" appends to list, while "list[0]" appends into
                                        // element 0 and turns it into an array if needed.
                                        return item?.Add(value ?? new JsonValue());
                                    }
                                    else
                                    {
                                        // One period after ']' is skipped so that the next segment
                                        // starts at its name.
                                        if (name[index] == '.')
                                        {
                                            index++;
                                        }

                                        delimiterPos = nextDelimiter(name, index, out delimiter);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                return Add(value);
            }
        }


        private void addItem(string name, JsonValue value)
        {
            // The first member added to a node without a member map makes it an OBJECT; the array
            // field is not touched.
            if (items == null)
            {
                Type = JsonType.TYPE_OBJECT;
                items = new System.Collections.Generic.SortedDictionary<string, JsonValue>();
            }

            // Assigning through the indexer replaces an existing key.
            items[name] = value;
        }

        /// <summary>
        /// Add value to Json.
        /// </summary>
        public JsonValue Add(string name, bool value)
        {
            // The typed overloads wrap the value in a node and follow the same path rules.
            return Add(name, new JsonValue(value));
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public bool GetBoolean(string name, bool defValue)
        {
            // The default comes back only when the path finds nothing. A present NULL node gives
            // false here, and likewise 0 and "" in the number and string forms below.
            JsonValue camObject = Get(name);
            if (camObject == null) return defValue;
            return camObject.GetBoolean();
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static bool GetBoolean(JsonValue baseValue, string name, bool defValue)
        {
            if (baseValue == null) return defValue;
            return baseValue.GetBoolean(name, defValue);
        }

        /// <summary>
        /// Add value to Json.[jsonValue.Add(new JsonValue(value));]
        /// </summary>
        public JsonValue Add(string name, double value)
        {
            return Add(name, new JsonValue(value));
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public double GetNumber(string name, double defValue)
        {
            JsonValue camObject = Get(name);
            if (camObject == null) return defValue;
            return camObject.GetNumber();
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static double GetNumber(JsonValue baseValue, string name, double defValue)
        {
            if (baseValue == null) return defValue;
            return baseValue.GetNumber(name, defValue);
        }

        /// <summary>
        /// Add value to Json.
        /// </summary>
        public JsonValue Add(string name, string value)
        {
            return Add(name, new JsonValue(value));
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public string GetString(string name, string defValue)
        {
            JsonValue camObject = Get(name);
            if (camObject == null) return defValue;
            return camObject.GetString();
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static string GetString(JsonValue baseValue, string name, string defValue)
        {
            if (baseValue == null) return defValue;
            return baseValue.GetString(name, defValue);
        }

        /// <summary>
        /// Add value to Json.[jsonValue.Add(new JsonValue(value));]
        /// </summary>
        public JsonValue Add(JsonValue value)
        {
            // The first element added to a node without an element list makes it an ARRAY and
            // drops its member map, so appending to an object discards its members.
            if (array == null)
            {
                Type = JsonType.TYPE_ARRAY;
                array = new System.Collections.Generic.List<JsonValue>();
                items = null;
            }

            // The value is stored by reference, so later changes to it show up in this array.
            array.Add(value);
            return this;
        }

        /// <summary>
        /// Add value to Json.[jsonValue.Add(new JsonValue(value));]
        /// </summary>
        public JsonValue Add(bool value)
        {
            return Add(new JsonValue(value));
        }

        /// <summary>
        /// Add value to Json.[jsonValue.Add(new JsonValue(value));]
        /// </summary>
        public JsonValue Add(double value)
        {
            return Add(new JsonValue(value));
        }

        /// <summary>
        /// Add value to Json.
        /// </summary>
        public JsonValue Add(string value)
        {
            return Add(new JsonValue(value));
        }

        #endregion

        #region Replace

        /// <summary>
        /// Replace from source jsonValue.
        /// </summary>
        public void SetFrom(JsonValue src, string name)
        {
            // Merges src into this node according to this node's kind: objects take members,
            // arrays take elements, and any other node takes over src. A null src changes nothing,
            // and objects and arrays ignore a NULL src.
            if (src != null)
            {
                switch (Type)
                {
                    case JsonType.TYPE_OBJECT:
                    {
                        switch (src.Type)
                        {
                            case JsonType.TYPE_NULL:
                                break;
                            case JsonType.TYPE_OBJECT:
                                // With a name, src is attached whole under that path. Without one,
                                // each member of src is added by key. Because Add parses paths, a
                                // key like "a.b" creates a nested object instead of a dotted key.
                                // Children are shared, not copied.
                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    Add(name, src);
                                }
                                else
                                {
                                    foreach (var item in src.items)
                                    {
                                        Add(item.Key, item.Value);
                                    }
                                }

                                break;
                            default:
                                // A scalar or array src without a name has no key to go under, so
                                // it is ignored.
                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    Add(name, src);
                                }

                                break;
                        }
                    }
                        break;
                    case JsonType.TYPE_ARRAY:
                    {
                        switch (src.Type)
                        {
                            case JsonType.TYPE_NULL:
                                break;
                            case JsonType.TYPE_ARRAY:
                                // The elements of an array src are appended one by one; they are
                                // the same node objects as in src.
                                for (int i = 0; i < src.array.Count; i++)
                                {
                                    Add(src.array[i]);
                                }

                                break;
                            default:
                                // Any other src, object or scalar, is appended as a single
                                // element; name plays no part for arrays.
                                Add(src);
                                break;
                        }
                    }
                        break;
                    default:
                    {
                        // A scalar or NULL node becomes src. It takes src's kind, its value and
                        // the same items and array collections, so later changes to either node's
                        // children show in both.
                        Type = src.Type;
                        value = src.value;
                        items = src.items;
                        array = src.array;
                    }
                        break;
                }
            }
        }

        /// <summary>
        /// Replace from source jsonValue.
        /// </summary>
        public void SetFrom(JsonValue src)
        {
            SetFrom(src, (string)null);
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonValue SetFrom(JsonValue dst, JsonValue src, string name)
        {
            // A missing destination becomes a fresh NULL node, which then takes over src through
            // the default branch.
            if (dst == null)
            {
                dst = new JsonValue();
            }

            dst.SetFrom(src, name);
            return dst;
        }

        /// <summary>
        /// Compatible interface
        /// </summary>
        public static JsonValue SetFrom(JsonValue dst, JsonValue src)
        {
            return SetFrom(dst, src, null);
        }

        #endregion

        #region Remove

        /// <summary>
        /// Remove in array or object.
        /// </summary>
        public void Remove(int index)
        {
            // Out-of-range indexes and non-arrays are ignored.
            if (Type == JsonType.TYPE_ARRAY && index >= 0 && index < array.Count)
            {
                array.RemoveAt(index);
            }
        }

        /// <summary>
        /// Remove in array or object.
        /// </summary>
        public void Remove(string name)
        {
            if (Type == JsonType.TYPE_OBJECT)
            {
                // The name is a plain key, not a path, and a missing key is ignored.
                items.Remove(name);
            }
        }

        #endregion

        #endregion

        #region Nodes

        public System.Collections.Generic.List<JsonValue> ArrayItems
        {
            get
            {
                // Arrays return the live element list, so changes to that list change this node.
                // Objects give a new empty list, and scalars give a new one-element list holding
                // this node.
                switch (Type)
                {
                    case JsonType.TYPE_OBJECT:
                        return new System.Collections.Generic.List<JsonValue>();
                    case JsonType.TYPE_ARRAY:
                        return array;
                    default:
                    {
                        var ret = new System.Collections.Generic.List<JsonValue>();
                        ret.Add(this);
                        return ret;
                    }
                }
            }
        }

        public System.Collections.Generic.SortedDictionary<string, JsonValue> ObjectItems
        {
            get
            {
                switch (Type)
                {
                    case JsonType.TYPE_OBJECT:
                        // Objects return the live member map.
                        return items;
                    case JsonType.TYPE_ARRAY:
                    {
                        var ret = new System.Collections.Generic.SortedDictionary<string, JsonValue>();
                        for (int i = 0; i < array.Count; i++)
                        {
                            // Elements are keyed item0, item1 and so on. The map sorts them as
                            // strings, so once there are more than ten elements, item10 comes
                            // before item2.
                            ret.Add($"item{i}", array[i]);
                        }

                        return ret;
                    }
                    default:
                    {
                        var ret = new System.Collections.Generic.SortedDictionary<string, JsonValue>();
                        // A scalar is presented as a single member named item0.
                        ret.Add("item0", this);
                        return ret;
                    }
                }
            }
        }

        #endregion

        #region RWHelper

        private static double infinity(double value)
        {
            // Only the exact extremes change; every other value, NaN included, passes through.
            if (value == double.MaxValue)
            {
                value = double.PositiveInfinity;
            }
            else if (value == double.MinValue)
            {
                value = double.NegativeInfinity;
            }

            return value;
        }

        /// <summary>
        /// Reads a quoted string from its opening quote and returns its text with escapes resolved;
        /// the cursor ends after the closing quote.
        /// </summary>
        private string readString(JsonParser parser)
        {
            parser.skipWhitespace();
            if (parser.read() != '\"')
                throw new JsonException();

            // The shared buffer is copied out by ToString on return, before any other reader can
            // clear it.
            var buf = parser.getBuffer();

            for (;;)
            {
                var curr = parser.read();
                if (curr == '\"')
                {
                    return buf.ToString();
                }
                else if (curr == '\\')
                {
                    // The character after a backslash selects the escape; anything not listed,
                    // including end of input, throws.
                    curr = parser.read();
                    switch (curr)
                    {
                        case '"':
                        case '/':
                        case '\\':
                            buf.Append(curr);
                            continue;
                        case 'b':
                            buf.Append('\b');
                            continue;
                        case 'r':
                            buf.Append('\r');
                            continue;
                        case 'n':
                            buf.Append('\n');
                            continue;
                        case 't':
                            buf.Append('\t');
                            continue;
                        case 'f':
                            buf.Append('\f');
                            continue;
                        case 'u':
                        {
                            char code = '\0';
                            for (int i = 0; i < 4; ++i)
                            {
                                curr = parser.read();
                                if (curr >= '0' && curr <= '9')
                                    curr -= '0';
                                else if (curr >= 'a' && curr <= 'f')
                                    curr -= 'W';
                                else if (curr >= 'A' && curr <= 'F')
                                    curr -= '7';
                                else
                                    throw new JsonException();
                                code <<= 4;
                                code += curr;
                            }

                            buf.Append(code);
                            continue;
                        }
                        default:
                            throw new JsonException();
                    }
                }

                // A raw tab is kept as a space.
                if (curr == '\t')
                {
                    curr = ' ';
                }

                // Other control characters are rejected. End of input reads as '\0', which is
                // below space, so an unterminated string throws here.
                if (curr < ' ')
                {
                    throw new JsonException();
                }

                buf.Append(curr);
            }
        }

        /// <summary>
        /// Writes numbers so that NaN and the infinities never appear as words: NaN and positive
        /// infinity use MaxValue, and negative infinity uses MinValue.
        /// </summary>
        private static string formatNumber(double num)
        {
            if (double.IsNaN(num))
            {
                num = double.MaxValue;
            }
            else if (double.IsNegativeInfinity(num))
            {
                num = double.MinValue;
            }
            else if (double.IsPositiveInfinity(num))
            {
                num = double.MaxValue;
            }

            // R keeps the shortest text that reads back as the same double, with an invariant
            // decimal point, so MaxValue reads back exactly and 1e20 is written as 1E+20.
            return num.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Collects a sign, digits, an optional fraction and an optional exponent into the buffer,
        /// then parses the collected text.
        /// </summary>
        private double readNumber(JsonParser parser)
        {
            var buf = parser.getBuffer();

            var curr = parser.read();
            // The first character must be a digit or a sign, and a leading '+' is accepted.
            if (curr >= '0' && curr <= '9' || curr == '-' || curr == '+')
            {
                buf.Append(curr);
            }
            else
            {
                throw new JsonException();
            }

            for (;;)
            {
                curr = parser.read();
                // The loop exits after consuming the first non-digit, which the checks below test
                // for '.' or 'e'.
                if (curr < '0' || curr > '9')
                {
                    break;
                }

                buf.Append(curr);
            }

            // A fraction may have no digits, so "1." is collected as it is.
            if (curr == '.')
            {
                buf.Append(curr);
                for (;;)
                {
                    curr = parser.read();
                    if (curr < '0' || curr > '9')
                    {
                        break;
                    }

                    buf.Append(curr);
                }
            }

            if (curr == 'e' || curr == 'E')
            {
                buf.Append(curr);
                curr = parser.read();
                // The exponent needs a sign or a digit right after the letter, so "1e" throws.
                if (curr >= '0' && curr <= '9' || curr == '-' || curr == '+')
                {
                    buf.Append(curr);
                    for (;;)
                    {
                        curr = parser.read();
                        if (curr < '0' || curr > '9')
                        {
                            break;
                        }

                        buf.Append(curr);
                    }
                }
                else
                {
                    throw new JsonException();
                }
            }

            // Gives back the one character read past the number so that the caller sees the
            // separator.
            parser.unread();
            var str = buf.ToString();
            double val;
            try
            {
                val = double.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
                // An exact MaxValue or MinValue is read as the matching infinity.
                if (val == double.MaxValue)
                {
                    val = double.PositiveInfinity;
                }
                else if (val == double.MinValue)
                {
                    val = double.NegativeInfinity;
                }
            }
            catch
            {
                // Collected text that double.Parse rejects, such as a lone "-", becomes an
                // infinity with that sign.
                val = str.StartsWith("-") ? double.NegativeInfinity : double.PositiveInfinity;
            }

            return val;
        }

        /// <summary>
        /// Reads a run of letters and signs and lowercases capitals, so TRUE, Null and NaN are all
        /// recognised. The run ends at the first other character, which is given back.
        /// </summary>
        private void readWord(JsonParser parser)
        {
            var strBuf = parser.getBuffer();
            for (;;)
            {
                var curr = parser.read();
                if (char.IsLower(curr) || curr == '+' || curr == '-')
                {
                    strBuf.Append(curr);
                }
                else if (char.IsUpper(curr))
                {
                    strBuf.Append(char.ToLower(curr));
                }
                else
                {
                    break;
                }
            }

            parser.unread();
            var buf = strBuf.ToString();
            if (buf == "true")
            {
                Type = JsonType.TYPE_BOOLEAN;
                value = true;
            }
            else if (buf == "false")
            {
                Type = JsonType.TYPE_BOOLEAN;
                value = false;
            }
            else if (buf == "null")
            {
                Type = JsonType.TYPE_NULL;
                value = null;
            }
            else if (buf == "nan")
            {
                Type = JsonType.TYPE_NUMBER;
                value = double.NaN;
            }
            else if (buf == "infinity")
            {
                Type = JsonType.TYPE_NUMBER;
                value = double.PositiveInfinity;
            }
            else
            {
                // Any other word throws, including an empty one such as the one read at a stray
                // comma.
                throw new JsonException();
            }
        }

        /// <summary>
        /// Parses comma-separated elements until ']', with whitespace allowed around each element.
        /// A comma right before ']' is accepted, so [1,2,] gives two elements.
        /// </summary>
        private void readArray(JsonParser parser)
        {
            if (parser.read() != '[')
                throw new JsonException();

            array = new System.Collections.Generic.List<JsonValue>();
            for (;;)
            {
                if (parser.skipWhitespace() == ']')
                {
                    parser.read();
                    break;
                }

                // Each element is parsed by the constructor, which recurses into nested containers
                // on the same cursor.
                var item = new JsonValue(parser);
                array.Add(item);

                parser.skipWhitespace();
                var curr = parser.read();
                if (curr != ',')
                {
                    if (curr == ']')
                    {
                        break;
                    }

                    // Anything other than a comma or ']' after an element throws, end of input
                    // included.
                    throw new JsonException();
                }
            }
        }

        /// <summary>
        /// Parses "key": value pairs until '}'. Keys must be quoted strings, a trailing comma is
        /// accepted, and a repeated key keeps its last value.
        /// </summary>
        private void readObject(JsonParser parser)
        {
            if (parser.read() != '{')
                throw new JsonException();

            items = new System.Collections.Generic.SortedDictionary<string, JsonValue>();
            for (;;)
            {
                if (parser.skipWhitespace() == '}')
                {
                    parser.read();
                    break;
                }

                var str = readString(parser);

                parser.skipWhitespace();
                // A missing colon throws.
                if (parser.read() != ':')
                    throw new JsonException();

                var item = new JsonValue(parser);
                items[str] = item;

                parser.skipWhitespace();
                var curr = parser.read();
                if (curr != ',')
                {
                    if (curr == '}')
                    {
                        break;
                    }

                    throw new JsonException();
                }
            }
        }

        #endregion

        /// <summary>
        /// Adds each argument as one child. For an OBJECT node the arguments alternate key and
        /// value; otherwise each is appended with a null key, which Add treats as an append.
        /// </summary>
        private void setArrObj(params object[] items)
        {
            var isObject = Type == JsonType.TYPE_OBJECT;
            string key = null;
            for (int i = 0; i < items.Length; i++)
            {
                if (isObject)
                {
                    // Consumes the key and moves i on to its value. Keys are converted with
                    // ToString and pass through Add's path parsing, so "a.b" nests.
                    key = items[i++].ToString();
                }

                // With an odd count the last key has no value and gets NULL.
                var value = i < items?.Length ? items[i] : null;
                if (value == null)
                {
                    Add(key, new JsonValue());
                }
                else if (value is JsonValue)
                {
                    Add(key, (JsonValue)value);
                }
                else if (value is string)
                {
                    Add(key, (string)value);
                }
                else if (value is bool)
                {
                    Add(key, (bool)value);
                }
                else
                {
                    // All numeric types become doubles, and a decimal or a large long can lose
                    // precision in the conversion. Other objects, chars and dates included, are
                    // stored as their ToString text.
                    switch (System.Type.GetTypeCode(value.GetType()))
                    {
                        case System.TypeCode.Double:
                            Add(key, (double)value);
                            break;
                        case System.TypeCode.Single:
                        case System.TypeCode.Int16:
                        case System.TypeCode.Int32:
                        case System.TypeCode.Int64:
                        case System.TypeCode.UInt16:
                        case System.TypeCode.UInt32:
                        case System.TypeCode.UInt64:
                        case System.TypeCode.Byte:
                        case System.TypeCode.SByte:
                        case System.TypeCode.Decimal:
                            Add(key, System.Convert.ToDouble(value));
                            break;
                        default:
                            Add(key, value?.ToString() ?? string.Empty);
                            break;
                    }
                }
            }
        }
    }
}
