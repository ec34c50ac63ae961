/*
 * Turns text into a tree of JsonValue nodes by keeping one cursor over the input, which the
 * JsonValue readers move through get, read, unread and skipWhitespace. Parse builds the root value
 * and then requires that only whitespace remains. ParseCompatible first cuts surrounding text down
 * to the outermost braces or brackets, and turns a parse failure into either null or an empty NULL
 * value. The character '\0' is the end-of-input marker for every reader.
 */
namespace JsonLParser
{
    public class JsonParser
    {
        private string inputText;
        /// <summary>
        /// Offset of the next character to read; it runs from 0 up to the text length, and the text
        /// length marks the end.
        /// </summary>
        private int index;
        /// <summary>
        /// A single builder that every reader reuses through getBuffer, so each reader must copy
        /// its text out before another reader clears it.
        /// </summary>
        private System.Text.StringBuilder buffer;
    
        public JsonParser(string text)
        {
            this.inputText = text;
            this.index = 0;
            this.buffer = new System.Text.StringBuilder();
        }

        private static bool isWhitespace(char ch)
        {
            // Only these four characters count, so any other Unicode space stops skipWhitespace
            // and is then read as part of a value.
            return ch == '\n' || ch == '\r' || ch == ' ' || ch == '\t';
        }

        /// <summary>
        /// Leaves the cursor on the first non-whitespace character and returns it unconsumed, or
        /// returns '\0' at the end.
        /// </summary>
        public char skipWhitespace()
        {
            char curr;
            while (isWhitespace(curr = this.get()))
            {
                ++this.index;
            }

            return curr;
        }

        public JsonValue Parse()
        {
            JsonValue result = new JsonValue(this);
            // Anything after the root value other than whitespace fails, so "{}x" throws; empty or
            // all-whitespace text yields a NULL value.
            if (this.skipWhitespace() != '\0')
            {
                throw new JsonException();
            }

            return result;
        }

        #region InternalAPI

        public char get()
        {
            // Past the end this returns '\0' without moving the cursor.
            if (this.index < this.inputText.Length)
            {
                return this.inputText[this.index];
            }

            return '\0';
        }

        public char read()
        {
            if (this.index < this.inputText.Length)
            {
                // Returns the character and advances; at the end it returns '\0' and the cursor
                // stays where it is.
                return this.inputText[this.index++];
            }

            return '\0';
        }

        public void unread()
        {
            // Steps back one character so a reader can give back the terminator it consumed; it
            // never goes below 0.
            if (this.index > 0)
            {
                this.index--;
            }
        }

        public System.Text.StringBuilder getBuffer()
        {
            // The builder is cleared on every call, so the previous caller's contents are lost.
            buffer.Clear();
            return this.buffer;
        }

        #endregion

        #region PublicAPI

        /// <summary>
        /// Parse text.
        /// </summary>
        public static JsonValue Parse(string jsonText)
        {
            return new JsonParser(jsonText).Parse();
        }

        /// <summary>
        /// Parse text to jsonValue.
        /// </summary>
        /// <param name="errorNull">エラー時にnullを返すかどうか</param>
        public static JsonValue ParseCompatible(string jsonText, bool errorNull = false)
        {
            JsonValue ret = null;
            if (!string.IsNullOrEmpty(jsonText))
            {
                // Only JsonException is caught, and a caught failure leaves ret null for the
                // fallback below.
                try
                {
                    // Text that already starts and ends with a matching pair is parsed as a whole.
                    if (jsonText[0] == '{' && jsonText[jsonText.Length - 1] == '}')
                    {
                        ret = new JsonParser(jsonText).Parse();
                    }
                    else if (jsonText[0] == '[' && jsonText[jsonText.Length - 1] == ']')
                    {
                        ret = new JsonParser(jsonText).Parse();
                    }
                    else
                    {
                        // Otherwise the outermost block is cut out, and braces win when they exist
                        // and the first '{' comes before any '['. For "x [1,{\"a\":2}] y" the '['
                        // at 2 comes before the '{' at 5, so "[1,{\"a\":2}]" is parsed.
                        var bs = jsonText.IndexOf('{');
                        var be = jsonText.LastIndexOf('}');
                        var ss = jsonText.IndexOf('[');
                        var se = jsonText.LastIndexOf(']');

                        if (bs >= 0 && be > bs && (ss < 0 || bs < ss))
                        {
                            ret = new JsonParser(jsonText.Substring(bs, be - bs + 1)).Parse();
                        }
                        else if (ss >= 0 && ss < se)
                        {
                            ret = new JsonParser(jsonText.Substring(ss, se - ss + 1)).Parse();
                        }
                        else
                        {
                            ret = new JsonParser(jsonText).Parse();
                        }
                    }
                }
                catch (JsonException)
                {
                }
            }

            // Without errorNull the caller always gets a value, which is a NULL one on failure or
            // empty input; with errorNull it gets null instead.
            if (ret == null && !errorNull)
            {
                ret = new JsonValue();
            }

            return ret;
        }

        #endregion
    }
}
