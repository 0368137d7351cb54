/*
 * Evaluates an arithmetic expression by recursive descent over one string. ParseSum handles + and
 * -, ParseProduct handles *, / and %, and ParseUnary handles signs, parentheses, numbers and
 * names; each level calls the next one down, so * binds tighter than + and a sign tighter still.
 * All of them share the expression and a read position, which Peek moves past whitespace. Evaluate
 * resets both and succeeds only when the whole input is consumed. Variables are stored as text and
 * parsed as invariant-culture numbers each time they are read, and because the position is
 * instance state, one instance must not evaluate two expressions at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UtilitiesLibrary.Data
{
    /// <summary>
    /// Evaluates arithmetic expressions (numbers, variables, + - * / %, unary minus and
    /// parentheses) over a set of named variables.
    /// </summary>
    public class MathParser
    {
        private readonly Dictionary<string, string> vars = new Dictionary<string, string>();

        private string expression;
        private int index;

        /// <summary>
        /// Sets or replaces a variable; a null value removes it.
        /// </summary>
        public void AddVar(string name, string value)
        {
            if (value == null)
                vars.Remove(name);
            else
                vars[name] = value;
        }

        /// <summary>
        /// Returns the value of a variable, or null when it is not set.
        /// </summary>
        public string GetVar(string name)
        {
            string value;
            return vars.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Evaluates the expression. Returns false, with 0, when it is empty or malformed, or uses
        /// a variable that is not set or does not hold a number.
        /// </summary>
        public bool Evaluate(string expression, out double result)
        {
            result = 0;
            this.expression = expression ?? string.Empty;
            index = 0;

            double value;
            // Trailing input fails the whole evaluation: in "2 3" the sum stops after 2, and Peek
            // then sees '3' instead of the end.
            if (!ParseSum(out value) || Peek() != '\0')
                return false;

            result = value;
            return true;
        }

        private char Peek()
        {
            while (index < expression.Length && char.IsWhiteSpace(expression[index]))
                index++;

            return index < expression.Length ? expression[index] : '\0';
        }

        private bool ParseSum(out double value)
        {
            if (!ParseProduct(out value))
                return false;

            // Operators fold from left to right, so "8-3-2" gives (8-3)-2 = 3, not 8-(3-2) = 7.
            for (char op = Peek(); op == '+' || op == '-'; op = Peek())
            {
                index++;
                double right;
                if (!ParseProduct(out right))
                    return false;

                value = op == '+' ? value + right : value - right;
            }

            return true;
        }

        private bool ParseProduct(out double value)
        {
            if (!ParseUnary(out value))
                return false;

            for (char op = Peek(); op == '*' || op == '/' || op == '%'; op = Peek())
            {
                index++;
                double right;
                if (!ParseUnary(out right))
                    return false;

                // Division by zero does not make the evaluation fail; it follows double rules, so
                // "1/0" gives infinity and "0/0" gives NaN.
                value = op == '*' ? value * right : op == '/' ? value / right : value % right;
            }

            return true;
        }

        private bool ParseUnary(out double value)
        {
            char c = Peek();

            if (c == '-' || c == '+')
            {
                index++;
                // Signs recurse, so "--2" is 2. They also bind before * and /, so "-2*3" is read
                // as (-2)*3.
                bool ok = ParseUnary(out value);
                if (c == '-')
                    value = -value;
                return ok;
            }

            if (c == '(')
            {
                index++;
                if (!ParseSum(out value) || Peek() != ')')
                    return false;

                index++;
                return true;
            }

            int start = index;

            if (char.IsDigit(c) || c == '.')
            {
                // Only digits and dots are taken. "1e3" therefore stops at 1 and the evaluation
                // fails at 'e', and "1.2.3" is rejected by TryParse.
                while (index < expression.Length && (char.IsDigit(expression[index]) || expression[index] == '.'))
                    index++;

                return double.TryParse(expression.Substring(start, index - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }

            value = 0;

            if (!char.IsLetter(c) && c != '_' && c != '$')
                return false;

            // A name such as "key_Year4", "$1" or "list[0]".
            while (index < expression.Length && (char.IsLetterOrDigit(expression[index]) || expression[index] == '_' || expression[index] == '$'))
                index++;

            if (index < expression.Length && expression[index] == '[')
            {
                int close = expression.IndexOf(']', index);
                if (close == -1)
                    return false;

                // The bracket part stays in the name, so "list[0]" is looked up as that whole
                // text. What lies between the brackets is never evaluated.
                index = close + 1;
            }

            string text = GetVar(expression.Substring(start, index - start));

            return text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
