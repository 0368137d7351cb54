/*
 * Builds text codes from an XML pattern whose root children are literals, parameters, counters,
 * hashes, conditions and nested patterns, and retries until a caller-supplied check accepts the
 * result. Parameters set through the indexer are stored as strings or string lists, and numeric
 * ones are mirrored into a MathParser so that attribute formulas can use them. The public GetCode
 * runs a retry loop, and each pass calls the private recursive GetCode over the node tree.
 * Condition nodes at a level gate that level's output through a 1/0 expression. Counter nodes ask
 * the derived class for a stored value and add the try number, and the values used are exposed
 * through Tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Globalization;

namespace UtilitiesLibrary.Data
{
    /// <summary>
    /// Derived classes only supply GetCurrentCounter. Set parameters through the indexer before
    /// calling GetCode, because conditions, param nodes and formulas read them during generation.
    /// </summary>
    public abstract class CodePatternBuilder
    {
        /// <summary>
        /// Tells numbered regex groups from named ones in AddMatchParams, so group "1" is stored as
        /// "$1" while a group named "year" is stored as "year".
        /// </summary>
        private static readonly Regex onlyNumberRegex = new Regex("^\\d+$", RegexOptions.Compiled);
        /// <summary>
        /// Counts passes of the current GetCode call, starting at 1. It is added to every counter
        /// value, so each retry moves each counter forward by one.
        /// </summary>
        private long codeTries = 0;
        /// <summary>
        /// Holds the variable table that every formula attribute (fillLength, index, from, to,
        /// initialValue, finalValue, mod, formula) and every condition expression is evaluated
        /// against.
        /// </summary>
        private MathParser mathParser;
        private Dictionary<string, object> parameters;
        private Random random = Random.RNG;
        /// <summary>
        /// Maps each counter key to the value used in the current pass. It is cleared at the start
        /// of every pass, so after GetCode returns it describes only the accepted code.
        /// </summary>
        private Dictionary<string, long> tokens = new Dictionary<string, long>();
        /// <summary>
        /// Whitespace stripped from node text and from fillChar attributes before use.
        /// </summary>
        private static readonly char[] trimChars = new char[] { ' ', '\t', '\r', '\n' };

        /// <summary>
        /// Put between the parts of a counter key built from a code node's children. For example, a
        /// literal "INV" followed by a param holding "7" gives the key "INV~7".
        /// </summary>
        public string TokenSpacer { get; set; } = "~";

        /// <summary>
        /// Reading a missing key returns null rather than throwing. Writing converts supported
        /// types to strings, and writing null deletes the key.
        /// </summary>
        public object this[string key]
        {
            get
            {
                if (parameters.ContainsKey(key))
                    return parameters[key];
                else
                    return null;
            }
            // The old entry is always removed first, so a null value leaves the key absent and any
            // other value replaces it instead of making Dictionary.Add throw.
            set
            {
                // Removing if already exists
                if (parameters.ContainsKey(key))
                    parameters.Remove(key);

                if (value != null)
                {
                    // Strings go both into the parameter table and into the parser. A non-numeric
                    // string can therefore still be seen by the parser, although ApplyParameters
                    // only re-registers values that parse as int.
                    if (value is string)
                    {
                        mathParser.AddVar(key, (string)value);
                        parameters.Add(key, value);
                    }
                    else if (value is IEnumerable<string>)
                        parameters.Add(key, value);
                    else if (value is bool)
                    {
                        // The recursive call stores "TRUE" or "FALSE" and registers that text with
                        // the parser. The following AddVar then overwrites the parser variable
                        // with 1 or 0, so formulas see a number while conditions and param nodes
                        // see the word.
                        bool valueBool = (bool)value;
                        this[key] = valueBool ? "TRUE" : "FALSE";
                        mathParser.AddVar(key, valueBool ? "1" : "0");
                    }
                    else if (value is DateTime)
                    {
                        // Stores the full timestamp under the key and each component under a
                        // suffixed key, each one going through the string branch. For example,
                        // setting "CurrentDate" also creates "CurrentDate_Month" and
                        // "CurrentDate_Ticks".
                        DateTime valueDateTime = (DateTime)value;
                        this[key] = valueDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        this[key + "_Year"] = valueDateTime.ToString("yy");
                        this[key + "_Year2"] = valueDateTime.ToString("yy");
                        this[key + "_Year4"] = valueDateTime.Year.ToString();
                        this[key + "_Month"] = valueDateTime.Month.ToString();
                        this[key + "_Day"] = valueDateTime.Day.ToString();
                        this[key + "_Hour"] = valueDateTime.Hour.ToString();
                        this[key + "_Minute"] = valueDateTime.Minute.ToString();
                        this[key + "_Second"] = valueDateTime.Second.ToString();
                        this[key + "_Millisecond"] = valueDateTime.Millisecond.ToString();
                        this[key + "_Ticks"] = valueDateTime.Ticks.ToString();
                    }
                    else if (value is int)
                    {
                        // Numeric types re-enter the indexer as invariant-culture strings, so a
                        // double 1.5 is stored as "1.5" whatever the current culture is.
                        int valueInt = (int)value;
                        this[key] = valueInt.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (value is short)
                    {
                        short valueInt = (short)value;
                        this[key] = valueInt.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (value is long)
                    {
                        long valueInt = (long)value;
                        this[key] = valueInt.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (value is double)
                    {
                        double valueDec = (double)value;
                        this[key] = valueDec.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (value is float)
                    {
                        float valueDec = (float)value;
                        this[key] = valueDec.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (value is decimal)
                    {
                        decimal valueDec = (decimal)value;
                        this[key] = valueDec.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                        throw new Exception("Type not allowed");
                }
            }
        }

        /// <summary>
        /// Counter values used by the last pass, keyed as built from each code node's children.
        /// Derived classes or callers can persist them after a code is accepted.
        /// </summary>
        public Dictionary<string, long> Tokens { get { return tokens; } }

        /// <summary>
        /// Validation pattern produced by the first regex node reached. A conditionalpattern node
        /// clears it before trying its own branch.
        /// </summary>
        public string RegularExpression { get; set; }

        /// <summary>
        /// Code returned by the last successful GetCode call.
        /// </summary>
        public string CodeGenerated { get; private set; }

        /// <summary>
        /// Parsed pattern. Only the children of its document element are processed.
        /// </summary>
        private XmlDocument Pattern { get; set; }

        /// <summary>
        /// LoadXml throws an XmlException for malformed XML, so a bad pattern fails here rather
        /// than during generation.
        /// </summary>
        public CodePatternBuilder(string xml)
        {
            mathParser = new MathParser();
            parameters = new Dictionary<string, object>();

            Pattern = new XmlDocument();
            Pattern.LoadXml(xml);
        }

        /// <summary>
        /// Generates codes until checkCode returns true, for example until a code not yet in use is
        /// found. Each pass refreshes CurrentDate and CodeTry, pushes parameters into the parser
        /// and rebuilds the whole tree.
        /// </summary>
        public string GetCode(Func<string, bool> checkCode)
        {
            // Restarting at zero makes the first pass use the counter value plus one.
            codeTries = 0;
            Dictionary<string, object> previous = new Dictionary<string, object>();
            string code;

            do
            {
                tokens.Clear();
                codeTries++;
                // Setting CurrentDate on each pass lets date-based parts of the pattern follow the
                // clock during a long retry loop.
                this["CurrentDate"] = DateTime.Now;
                this["CodeTry"] = codeTries.ToString();

                // Must run before the tree is walked, because it turns integer parameters and list
                // entries into parser variables that the formulas read.
                ApplyParameters();

                bool isOk;
                // Conditions of the whole pattern that fail give an empty code.
                code = GetCode(Pattern.DocumentElement.ChildNodes.Cast<XmlNode>(), out isOk) ?? string.Empty;

                // If a pass reproduces an earlier code, the pattern does not react to CodeTry or
                // counters, and retrying would loop forever. It throws instead.
                if (previous.ContainsKey(code))
                    throw new Exception("Static pattern detected");

                previous.Add(code, null);
            } while (!checkCode(code));

            // Only an accepted code is stored, so CodeGenerated stays unchanged when the loop
            // throws.
            CodeGenerated = code;

            return code;
        }

        /// <summary>
        /// Returns the stored value for a counter key. Returning null makes the code node start
        /// from a random value or from initialValue minus one, according to its type.
        /// </summary>
        public abstract long? GetCurrentCounter(string token);

        /// <summary>
        /// Registers every integer-parsable parameter with the parser. Values that do not parse,
        /// such as "TRUE" or a full timestamp, are skipped, so their earlier parser values remain.
        /// </summary>
        private void ApplyParameters()
        {
            foreach (string key in parameters.Keys)
            {
                var param = parameters[key];

                // List entries become indexed variables, and the position counts every entry,
                // parsable or not. For example, ["12","x","7"] under "n" gives n[0]=12 and n[2]=7,
                // with no n[1].
                if (param is IEnumerable<string>)
                {
                    int pos = 0;

                    foreach (var val in (param as IEnumerable<string>))
                    {
                        int value;
                        
                        if (int.TryParse(val.ToString(), out value))
                            mathParser.AddVar(string.Format("{0}[{1}]", key, pos.ToString()), value.ToString(CultureInfo.InvariantCulture));

                        pos++;
                    }
                }
                else
                {
                    int value;
                    if (int.TryParse(param.ToString(), out value))
                        mathParser.AddVar(key, value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Evaluates one level of nodes. Condition nodes at this level first decide isOk, and a
        /// failing level returns null. Otherwise each node adds its text, with tokenSpacer between
        /// parts when one is given. allowCode is false for regex, hash and counter-key content.
        /// </summary>
        private string GetCode(IEnumerable<XmlNode> nodes, out bool isOk, string tokenSpacer = null, bool allowCode = true)
        {
            // The caller's "position" is saved and restored in the finally block, so nested calls,
            // which overwrite it per node, do not change it for the caller's later formulas.
            string position = mathParser.GetVar("position");

            try
            {
                isOk = true;

                // Only direct children named condition gate this level. A level without any keeps
                // isOk true.
                IEnumerable<XmlNode> conditions = nodes.Where(x => x.Name == "condition");

                if (conditions.Any())
                {
                    StringBuilder builder = new StringBuilder();
                    bool isFirst = true;

                    // Each condition adds one digit, 1 or 0, for its param test and another for
                    // its nested conditions. Its mode decides whether "*" (and) or "+" (or) joins
                    // that digit to what comes before.
                    foreach (XmlNode condition in conditions)
                    {
                        bool negate = false;
                        bool ok = false;
                        string mode = "and";
                        string param = string.Empty;
                        Regex matcher = null;
                        string asValue = string.Empty;

                        if (condition.Attributes["param"] != null)
                            param = condition.Attributes["param"].Value.Trim();

                        // The value attribute is used directly as a case-insensitive regex.
                        // Otherwise a condition.value child is built as code, and its regex is
                        // used only if that child's own conditions pass.
                        if (condition.Attributes["value"] != null)
                            matcher = new Regex(condition.Attributes["value"].Value, RegexOptions.IgnoreCase);
                        else
                        {
                            XmlNode conditionValue = condition.SelectSingleNode("condition.value");

                            if (conditionValue != null)
                            {
                                bool isOkCV;
                                string regEx = GetCode(conditionValue.ChildNodes.Cast<XmlNode>(), out isOkCV);

                                if (isOkCV)
                                    matcher = new Regex(regEx, RegexOptions.IgnoreCase);
                            }
                        }

                        // asValue starts as an empty string. Without an attribute or child it
                        // stays "", so a param with no regex is compared against "".
                        if (condition.Attributes["asValue"] != null)
                            asValue = condition.Attributes["asValue"].Value;
                        else
                        {
                            XmlNode conditionAsValue = condition.SelectSingleNode("condition.asValue");

                            if (conditionAsValue != null)
                            {
                                bool isOkCAV;
                                asValue = GetCode(conditionAsValue.ChildNodes.Cast<XmlNode>(), out isOkCAV);
                            }
                        }

                        if (condition.Attributes["negate"] != null)
                            negate = condition.Attributes["negate"].Value.Trim().ToLower() == "true";

                        if (condition.Attributes["mode"] != null)
                            mode = condition.Attributes["mode"].Value.Trim().ToLower();

                        // The regex test takes priority. The comparison branch below is used only
                        // when no matcher was built.
                        if (!string.IsNullOrEmpty(param)
                            && parameters.ContainsKey(param)
                            && (matcher != null))
                        {
                            var val = parameters[param];

                            // For a list, every entry must match, and an empty list leaves ok
                            // false. The capture groups of each matching entry become parameters,
                            // with later entries overwriting earlier ones.
                            if (val is IEnumerable<string>)
                            {
                                foreach (string entry in val as IEnumerable<string>)
                                {
                                    var m = matcher.Match(entry.ToString());

                                    ok = m.Success;

                                    if (!ok)
                                        break;
                                    else
                                        AddMatchParams(matcher, m);
                                }
                            }
                            else if (val is string)
                            {
                                var m = matcher.Match(val.ToString());
                                ok = m.Success;

                                if (ok)
                                    AddMatchParams(matcher, m);
                            }
                            else
                                ok = false;

                            if (negate)
                                ok = !ok;
                        }
                        else if (!string.IsNullOrEmpty(param)
                                 && parameters.ContainsKey(param)
                                 && (asValue != null))
                        {
                            // Only string parameters can be compared. Lists fall to ok = false
                            // before negate is applied.
                            string lhString = parameters[param] as string;

                            if (lhString != null)
                            {
                                int cmp = 0;

                                bool ignoreCase = condition.Attributes["ignoreCase"]?.Value?.Trim().ToLower() == "true";

                                // asNumber compares as decimals only when both sides parse. For
                                // example, "10" against "9" is greater as numbers but smaller as
                                // strings. If either side fails to parse, the string comparison is
                                // used.
                                if (condition.Attributes["asNumber"]?.Value?.Trim().ToLower() == "true"
                                    && decimal.TryParse(lhString, NumberStyles.Float, CultureInfo.InvariantCulture, out var lhNumber)
                                    && decimal.TryParse(asValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var rhNumber))
                                {
                                    cmp = lhNumber.CompareTo(rhNumber);
                                }
                                else
                                {
                                    cmp = string.Compare(lhString, asValue, ignoreCase: ignoreCase, CultureInfo.InvariantCulture);
                                }

                                // The comparison attributes are OR-ed. For example,
                                // isGreaterThan="true" with isEqual="true" accepts cmp >= 0.
                                bool isOrderSpecified = (condition.Attributes["isSmallerThan"] != null ||
                                                         condition.Attributes["isGreaterThan"] != null);

                                if (condition.Attributes["isSmallerThan"]?.Value?.Trim().ToLower() == "true")
                                    ok |= cmp < 0;

                                // Without an isEqual attribute, equality is tested only when
                                // neither order attribute is present. A lone isSmallerThan
                                // therefore means strictly smaller.
                                var isEqual = condition.Attributes["isEqual"]?.Value?.Trim().ToLower() ?? (isOrderSpecified ? "false" : "true"); // default true
                                if (isEqual == "true")
                                    ok |= cmp == 0;

                                if (condition.Attributes["isGreaterThan"]?.Value?.Trim().ToLower() == "true")
                                    ok |= cmp > 0;
                            }
                            else
                                ok = false;

                            if (negate)
                                ok = !ok;
                        }
                        else
                            ok = false;

                        // A condition without a param adds no digit of its own, so it acts only as
                        // a group for its nested conditions.
                        if (!string.IsNullOrEmpty(param))
                        {
                            if (!isFirst)
                                builder.Append(mode == "and" ? "*" : "+");

                            builder.Append(ok ? "1" : "0");
                            isFirst = false;
                        }

                        // Children whose names contain a dot, such as condition.value, are
                        // settings rather than conditions. The others are evaluated recursively,
                        // and only their isOk is kept. Any set nodes among them still run.
                        IEnumerable<XmlNode> innerConditions = condition.ChildNodes.Cast<XmlNode>().Where(x => x.Name.IndexOf('.') == -1);
                        if (innerConditions.Any())
                        {
                            if (!isFirst)
                                builder.Append(mode == "and" ? "*" : "+");

                            bool innerOk;
                            GetCode(innerConditions, out innerOk);

                            if (negate)
                                innerOk = !innerOk;

                            builder.Append(innerOk ? "1" : "0");
                            isFirst = false;
                        }
                    }

                    // A level of param-less conditions with no nested ones produces no digits. It
                    // is then treated as passing.
                    if (builder.Length == 0)
                        builder.Append("1");

                    string expression = builder.ToString();
                    isOk = false;

                    double result;
                    // The expression, for example "1*0+1", is evaluated by the parser with its own
                    // precedence. Any positive result passes, and a failed evaluation leaves isOk
                    // false.
                    if (mathParser.Evaluate(expression, out result))
                        isOk = result > 0;
                }

                // Failing conditions suppress the whole level, including literals, counters and
                // set nodes.
                if (!isOk)
                    return null;

                StringBuilder stringBuilder = new StringBuilder();

                // Nodes are processed in document order. Condition nodes and unknown names match
                // no case and add no text.
                foreach (XmlNode node in nodes)
                {
                    string value = node.InnerText.Trim(trimChars);

                    // Each node's formulas can read "position", the length of text already built
                    // at this level.
                    mathParser.AddVar("position", stringBuilder.Length.ToString(CultureInfo.InvariantCulture));
                    string finalValue = string.Empty;

                    switch (node.Name.ToLower())
                    {
                        // Writes a parameter's value, left-padded to fillLength with fillChar ('0'
                        // by default). A key not in the table writes "?".
                        case "param":
                            if (parameters.ContainsKey(value))
                            {
                                int fillLength = 0;
                                double calcResult;

                                // fillLength is at least 1 when given and 0 when absent or
                                // unparsable, so no padding is added.
                                if (node.Attributes["fillLength"] != null
                                    && mathParser.Evaluate(node.Attributes["fillLength"].Value, out calcResult))
                                    fillLength = (int)Math.Max(1, calcResult);

                                char fillChar = '0';
                                // Only the first non-whitespace character is used. An attribute
                                // holding only whitespace gives a space.
                                if (node.Attributes["fillChar"] != null)
                                    fillChar = node.Attributes["fillChar"].Value.Trim(trimChars).DefaultIfEmpty(' ').First();

                                string missingChar = "?";
                                if (node.Attributes["missingChar"] != null)
                                    missingChar = node.Attributes["missingChar"].Value;

                                string entry = string.Empty;
                                // Lists are read at the evaluated index, clamped into 0..count-1.
                                // For an empty list, the clamp gives -1, no item matches, and the
                                // entry stays empty.
                                if (parameters[value] is IEnumerable<string>)
                                {
                                    int index = 0;
                                    int count = (parameters[value] as IEnumerable<string>).Count();

                                    double indexCalc;
                                    if (node.Attributes["index"] != null
                                        && mathParser.Evaluate(node.Attributes["index"].Value, out indexCalc))
                                    {
                                        index = (int)indexCalc;
                                        if (index == -1)
                                            index = count - index;
                                    }

                                    if (index < 0) index = 0;
                                    if (index >= count) index = count - 1;

                                    int currentIndex = 0;
                                    foreach (var item in (parameters[value] as IEnumerable<string>))
                                    {
                                        if (currentIndex == index)
                                        {
                                            entry = item.ToString();
                                            break;
                                        }

                                        currentIndex++;
                                    }
                                }
                                else
                                    entry = parameters[value].ToString();

                                // An empty value is shown as missingChar and padded with its first
                                // character. For example, missingChar "?" with fillLength 3 gives
                                // "???". An empty missingChar writes nothing and turns padding
                                // off.
                                if (string.IsNullOrEmpty(entry))
                                {
                                    if (string.IsNullOrEmpty(missingChar))
                                        fillLength = 0;
                                    else
                                    {
                                        fillChar = missingChar[0];
                                        entry = missingChar;
                                    }
                                }

                                if (entry.Length < fillLength)
                                    entry = new string(fillChar, fillLength - entry.Length) + entry;

                                finalValue = entry;
                            }
                            else
                                finalValue = "?";
                            break;
                        // Only the first regex node reached sets RegularExpression. Its content is
                        // built without code nodes, and it writes nothing into the code itself.
                        case "regex":
                            if (RegularExpression == null && allowCode)
                            {
                                bool isOkRegex;
                                RegularExpression = GetCode(node.ChildNodes.Cast<XmlNode>(), out isOkRegex, null, false);
                            }
                            break;
                        // Returns its branch's text as soon as that branch's conditions pass,
                        // discarding what this level built so far. A list of these nodes therefore
                        // acts as first-match alternatives.
                        case "conditionalpattern":
                            RegularExpression = null;

                            bool isOkPattern;
                            string patternCode = GetCode(node.ChildNodes.Cast<XmlNode>(), out isOkPattern);

                            if (isOkPattern)
                                return patternCode;
                            break;
                        // Emits a counter. Its children build the counter key, separated by
                        // TokenSpacer, and nested code nodes throw there.
                        case "code":
                            if (!allowCode)
                                throw new InvalidOperationException("Code node is not allowed inside Code");

                            bool isOkCode;
                            string counterKey = GetCode(node.ChildNodes.Cast<XmlNode>(), out isOkCode, TokenSpacer, allowCode: false);

                            // A stored value continues the sequence. Otherwise, the start comes
                            // from the type attribute below.
                            long? currentValue = GetCurrentCounter(counterKey);

                            if (currentValue == null)
                            {
                                string type = node.Attributes["type"]?.Value ?? "number";

                                switch (type)
                                {
                                    // Draws a start between the from and to formulas, with to
                                    // raised to at least from. A failed formula gives 0.
                                    case "random":
                                        {
                                            int from = 0;
                                            double fromCalc;
                                            if (mathParser.Evaluate(node.Attributes["from"].Value, out fromCalc))
                                                from = (int)fromCalc;

                                            int to = 0;
                                            double toCalc;
                                            if (mathParser.Evaluate(node.Attributes["to"].Value, out toCalc))
                                                to = (int)Math.Max(from, toCalc);

                                            currentValue = random.GetLong(from, to);
                                        }
                                        break;

                                    // Starts one below initialValue so that adding codeTries gives
                                    // initialValue on the first pass. For example, initialValue 1
                                    // gives 0 + 1 = 1, and the second pass gives 2.
                                    case "number":
                                    default:
                                        {
                                            int initialValue = 0;
                                            double initialValueCalc;
                                            if (!string.IsNullOrEmpty(node.Attributes["initialValue"]?.Value)
                                                && mathParser.Evaluate(node.Attributes["initialValue"].Value, out initialValueCalc))
                                                initialValue = (int)initialValueCalc;

                                            currentValue = initialValue - 1;
                                        }
                                        break;
                                }
                            }

                            if (currentValue == null)
                                break;
                            else
                                currentValue = currentValue + codeTries;

                            // Exceeding the finalValue formula means the series is used up, so
                            // generation throws instead of returning a number outside the range.
                            double finalValueCalc;
                            if (node.Attributes["finalValue"] != null 
                                && mathParser.Evaluate(node.Attributes["finalValue"].Value, out finalValueCalc)
                                && currentValue > (int)finalValueCalc)
                                throw new Exception("finalValue detected");

                            // Dictionary.Add throws on a repeated key, so two code nodes building
                            // the same key in one pattern fail the pass.
                            tokens.Add(counterKey, currentValue.Value);

                            int length = 1;

                            double lengthCalc;
                            if (node.Attributes["fillLength"] != null && mathParser.Evaluate(node.Attributes["fillLength"].Value, out lengthCalc))
                                length = (int)Math.Max(1, lengthCalc);

                            
                            char paddingChar = '0';
                            if (node.Attributes["fillChar"] != null)
                                paddingChar = node.Attributes["fillChar"].Value.Trim(trimChars).DefaultIfEmpty(' ').First();


                            finalValue = currentValue.Value.ToString();

                            if (finalValue.Length < length)
                                finalValue = new string(paddingChar, length - finalValue.Length) + finalValue;

                            // The prefix and suffix are full sub-patterns that may have their own
                            // conditions. They are attached only when they pass and are not empty,
                            // and they come outside the zero padding.
                            XmlNode prefix = node.SelectSingleNode("prefix");
                            if (prefix != null)
                            {
                                string prefixVal = this.GetCode(prefix.ChildNodes.Cast<XmlNode>().ToArray(), out var isOkPrefix);
                                if (!string.IsNullOrEmpty(prefixVal) & isOkPrefix)
                                    finalValue = prefixVal + finalValue;
                            }


                            XmlNode sufix = node.SelectSingleNode("sufix");
                            if (sufix != null)
                            {
                                string sufixVal = this.GetCode(sufix.ChildNodes.Cast<XmlNode>().ToArray(), out var isOkSufix);
                                if (!string.IsNullOrEmpty(sufixVal) & isOkSufix)
                                    finalValue += sufixVal;
                            }


                            // With ignoreFirst, the value equal to initialValue prints nothing and
                            // is dropped from Tokens. For example, initialValue 1 leaves the first
                            // code without a number.
                            if (node.Attributes["ignoreFirst"]?.Value.ToLower() == "true")
                            {
                                int firstValue = 0;
                                double firstCalc;
                                if (mathParser.Evaluate(node.Attributes["initialValue"].Value, out firstCalc))
                                    firstValue = (int)firstCalc;

                                if (currentValue.Value == firstValue)
                                {
                                    finalValue = string.Empty;

                                    if (tokens.ContainsKey(counterKey))
                                        tokens.Remove(counterKey);
                                }
                            }
                            break;
                        // Hashes the text built from its children, with no spacer and no code
                        // nodes. The type defaults to crc32, and the mode defaults to dec.
                        case "hash":
                            bool isOkHash;
                            string hashInput = GetCode(node.ChildNodes.Cast<XmlNode>(), out isOkHash, null, false);
                            string hashType = node.Attributes["type"]?.Value.ToLower();

                            if (string.IsNullOrEmpty(hashType))
                                hashType = "crc32";

                            string mode = node.Attributes["mode"]?.Value.ToLower();

                            if (string.IsNullOrEmpty(mode))
                                mode = "dec";

                            int decimalDigits = 1;
                            byte[] hash = null;

                            switch (hashType)
                            {
                                case "sha1":
                                    hash = Cryptography.ToSHA1(hashInput);
                                    break;

                                case "sha256":
                                    hash = Cryptography.ToSHA256(hashInput);
                                    break;

                                case "sha384":
                                    hash = Cryptography.ToSHA384(hashInput);
                                    break;

                                case "sha512":
                                    hash = Cryptography.ToSHA512(hashInput);
                                    break;

                                case "md5":
                                    hash = Cryptography.ToMD5(hashInput);
                                    break;

                                // The default decimal widths 3, 5 and 10 are the digit counts of
                                // 255, 65535 and 4294967295, so CRC values pad to a fixed length.
                                case "crc8":
                                    hash = Cryptography.ToCRC8(hashInput);
                                    decimalDigits = 3;
                                    break;

                                case "crc16":
                                    hash = Cryptography.ToCRC16(hashInput);
                                    decimalDigits = 5;
                                    break;

                                case "crc32":
                                    hash = Cryptography.ToCRC32(hashInput);
                                    decimalDigits = 10;
                                    break;

                                default:
                                    hash = Cryptography.ToCRC32(hashInput);
                                    break;
                            }

                            // Unknown modes, like unknown hash types, fall back to the hex or
                            // crc32 handling.
                            switch (mode)
                            {
                                case "hex":
                                    finalValue = Cryptography.ToHex(hash);
                                    break;

                                case "dec":
                                    // fillLength overrides the hash type's default width and is at
                                    // least 1. Types without a default width use 1.
                                    int fillLength = decimalDigits;

                                    double fillLengthCalc;
                                    if (node.Attributes["fillLength"] != null && mathParser.Evaluate(node.Attributes["fillLength"].Value, out fillLengthCalc))
                                        fillLength = (int)Math.Max(1, fillLengthCalc);

                                    char fillChar = '0';
                                    if (node.Attributes["fillChar"] != null)
                                        fillChar = node.Attributes["fillChar"].Value.Trim(trimChars).DefaultIfEmpty(' ').First();


                                    ulong? mod = null;

                                    double modCalc;
                                    // mod is at least 1, so the remainder below never divides by
                                    // zero. For example, 305419896 with mod 1000 gives 896, which
                                    // pads to "0000000896" at the default CRC32 width.
                                    if (node.Attributes["mod"] != null && mathParser.Evaluate(node.Attributes["mod"].Value, out modCalc))
                                        mod = (ulong)Math.Max(1, modCalc);


                                    if (hash.Length <= sizeof(ulong))
                                    {
                                        // widen the hash to 8 bytes to get the proper value on conversion to ulong
                                        byte[] buffer = new byte[sizeof(ulong)];

                                        // The hash bytes, most significant first, go into the
                                        // low-order end of an 8-byte buffer, so that ToUInt64 reads
                                        // the same value on either byte order. For example, a 4-byte
                                        // CRC32 fills buffer[0..3] reversed on a little-endian machine.
                                        if (BitConverter.IsLittleEndian)
                                            Array.Copy(Enumerable.Reverse(hash).ToArray(), 0, buffer, 0, hash.Length);
                                        else
                                            Array.Copy(hash, 0, buffer, buffer.Length - hash.Length, hash.Length);

                                        ulong val = BitConverter.ToUInt64(buffer, 0);

                                        if (mod.HasValue)
                                            val = val % mod.Value;

                                        finalValue = val.ToString();
                                    }
                                    else
                                    {
                                        // Hashes longer than 8 bytes cannot fit a ulong, so dec
                                        // mode writes hex instead. The break leaves the case
                                        // before any padding.
                                        finalValue = Cryptography.ToHex(hash);
                                        break;
                                    }

                                    if (finalValue.Length < fillLength)
                                        finalValue = new string(fillChar, fillLength - finalValue.Length) + finalValue;

                                    break;

                                case "base64":
                                    finalValue = Cryptography.ToBase64(hash);
                                    break;

                                case "base64web":
                                    finalValue = Cryptography.ToBase64Web(hash);
                                    break;

                                default:
                                    finalValue = Cryptography.ToHex(hash);
                                    break;
                            } 

                            break;
                        

                        // Writes the node's text with surrounding whitespace removed.
                        case "literal":
                            finalValue = value;
                            break;

                        // Changes parameters instead of writing text. With regex, it matches the
                        // named string parameter and stores the capture groups. Otherwise it
                        // assigns a formula result, a value attribute or the code built from its
                        // children.
                        case "set":
                            {
                                string paramName = node.Attributes["param"]?.Value;

                                string regex = node.Attributes["regex"]?.Value;
                                // The regex path is taken only when the parameter already holds a
                                // non-empty string. Children run only on a match, for their side
                                // effects, and their text is discarded.
                                if (!string.IsNullOrEmpty(regex) && !string.IsNullOrEmpty(this[paramName] as string))
                                {
                                    Regex matcher = new Regex(regex, RegexOptions.IgnoreCase);
                                    var m = matcher.Match(this[paramName] as string);
                                    AddMatchParams(matcher, m);
                                    if (m.Success)
                                    {
                                        IEnumerable<XmlNode> childNodes = node.ChildNodes.Cast<XmlNode>();

                                        if (childNodes.Any())
                                        {
                                            bool unused;
                                            GetCode(childNodes, out unused, allowCode: false);
                                        }
                                    }
                                    break;
                                }
                                else
                                {
                                    // If the formula fails to evaluate, newValue stays null and
                                    // the assignment deletes the parameter. A successful result is
                                    // truncated to a whole number, so 7.9 becomes "7".
                                    string newValue = null;
                                    string formula = node.Attributes["formula"]?.Value;
                                    if (!String.IsNullOrEmpty(formula))
                                    {
                                        double result;
                                        if (mathParser.Evaluate(formula, out result))
                                                newValue = ((long)result).ToString(CultureInfo.InvariantCulture);
                                    }
                                    else if (node.Attributes["value"] != null)
                                        newValue = node.Attributes["value"]?.Value;
                                    else
                                    {
                                        newValue = GetCode(node.ChildNodes.Cast<XmlNode>(), out bool unused);
                                    }
                                    
                                    // Storing through the indexer also updates the parser, so
                                    // later nodes at this level can use the new value.
                                    this[paramName] = newValue;
                                }
                            }
                            break;
                    }

                    // Once any text exists, the spacer is added before each later node, whether or
                    // not that node writes anything.
                    if (stringBuilder.Length > 0 && tokenSpacer != null)
                        stringBuilder.Append(tokenSpacer);

                    if (!string.IsNullOrEmpty(finalValue))
                    {
                        // reverse and flip apply only to non-empty output. Reverse runs first,
                        // then flip.
                        if (node.Attributes["reverse"]?.Value.ToLower() == "true")
                            finalValue = ReverseString(finalValue);

                        if (node.Attributes["flip"]?.Value.ToLower() == "true")
                            finalValue = Cryptography.FlipCharacters(finalValue, 0);

                        stringBuilder.Append(finalValue);
                    }
                }

                return stringBuilder.ToString();
            }
            finally
            {
                // Runs on returns and on exceptions alike, so a throwing nested call still
                // restores the caller's position.
                mathParser.AddVar("position", position);
            }
        }

        /// <summary>
        /// Returns the characters in reverse order by walking from the last index down to 0.
        /// </summary>
        string ReverseString(string text)
        {
            var sb = new StringBuilder(text.Length);

            for (int ii = text.Length - 1; ii >= 0; ii--)
            {
                sb.Append(text[ii]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Stores each successful group of a match as a string parameter. Numbered groups get a "$"
        /// prefix, so group 0, the whole match, becomes "$0", and named groups keep their names.
        /// </summary>
        private void AddMatchParams(Regex regex, Match match)
        {
            if (match.Success && (match.Groups.Count > 0))
            {
                var names = regex.GetGroupNames();

                if (names?.Length > 0)
                {
                    for (int ii = 0; ii < names.Length; ii++)
                    {
                        string name = names[ii];

                        // Groups that did not take part in the match are skipped, so any earlier
                        // value under that name stays as it was.
                        if (match.Groups[ii].Success)
                        {
                            string value = match.Groups[ii].Value;

                            if (onlyNumberRegex.IsMatch(name))
                                this["$" + name] = value;
                            else
                                this[name] = value;
                        }
                    }
                }
            }
        }
    }
}
