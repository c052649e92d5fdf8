using System;
using System.Globalization;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>The calculator behind the Spotlight and the console's '=': + - * / % and ^ with the usual
    /// precedence, brackets, unary minus and the German decimal comma. Runs on every keystroke, so it
    /// throws nothing and gives null for anything that is not a sum.</summary>
    internal static class SpotCalc
    {
        private const string Ops = "+-*/×÷^%";

        public static double? Eval(string text)
        {
            string s = (text ?? "").Trim().TrimEnd('=').TrimEnd();
            if (s.IndexOfAny(Ops.ToCharArray()) < 0) return null;
            foreach (char c in s)
                if (!char.IsAsciiDigit(c) && Ops.IndexOf(c) < 0 && "(),. ".IndexOf(c) < 0) return null;
            // errors travel as NaN and are turned into null at the end
            int i = 0;
            double v = Sum(s, ref i);
            return Peek(s, ref i) == '\0' && double.IsFinite(v) ? v : null;
        }

        /// <summary>About ten significant digits, no trailing zeros, in the user's language.</summary>
        public static string Format(double v)
        {
            double r = double.Parse(v.ToString("G10", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            if (r == 0) r = 0;   // no "-0"
            double a = Math.Abs(r);
            return a != 0 && (a >= 1e15 || a < 1e-9) ? r.ToString("G10", Loc.Culture) : r.ToString("#,##0.##########", Loc.Culture);
        }

        // sum := product (('+' | '-') product)*
        private static double Sum(string s, ref int i)
        {
            double v = Product(s, ref i);
            for (char c; (c = Peek(s, ref i)) == '+' || c == '-';)
            {
                i++;
                double r = Product(s, ref i);
                v = c == '+' ? v + r : v - r;
            }
            return v;
        }

        // product := unary (('*' | '/' | '%') unary)*
        private static double Product(string s, ref int i)
        {
            double v = Unary(s, ref i);
            for (char c; "*/×÷%".IndexOf(c = Peek(s, ref i)) >= 0;)
            {
                i++;
                double r = Unary(s, ref i);
                v = c == '*' || c == '×' ? v * r : r == 0 ? double.NaN : c == '%' ? v % r : v / r;
            }
            return v;
        }

        // unary := ('-' | '+') unary | power — so -2^2 is -(2^2)
        private static double Unary(string s, ref int i)
        {
            char c = Peek(s, ref i);
            if (c != '-' && c != '+') return Power(s, ref i);
            i++;
            double v = Unary(s, ref i);
            return c == '-' ? -v : v;
        }

        // power := atom ('^' unary)? — right-associative, 2^-1 allowed
        private static double Power(string s, ref int i)
        {
            double b = Atom(s, ref i);
            if (Peek(s, ref i) != '^') return b;
            i++;
            double e = Unary(s, ref i);
            return double.IsNaN(b) || double.IsNaN(e) ? double.NaN : Math.Pow(b, e);   // Pow(NaN, 0) would be 1
        }

        // atom := number | '(' sum ')' ; a number takes ',' or '.' as its decimal point
        private static double Atom(string s, ref int i)
        {
            if (Peek(s, ref i) == '(')
            {
                i++;
                double v = Sum(s, ref i);
                if (Peek(s, ref i) != ')') return double.NaN;
                i++;
                return v;
            }
            int start = i;
            while (i < s.Length && (char.IsAsciiDigit(s[i]) || s[i] == ',' || s[i] == '.')) i++;
            return double.TryParse(s.Substring(start, i - start).Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out double n) ? n : double.NaN;
        }

        private static char Peek(string s, ref int i)
        {
            while (i < s.Length && s[i] == ' ') i++;
            return i < s.Length ? s[i] : '\0';
        }
    }
}
