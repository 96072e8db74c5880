using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CPDev.STComp05
{
    public enum STTokenType { Identifier, Integer, Real, Time, String, Operator, Comma, Semicolon, Pragma, Unknown }

    /// <summary>
    /// A token of ST text. Value: Int64 for Integer, Double for Real, Int64 milliseconds for Time, the text for String
    /// </summary>
    public class STToken
    {
        public STTokenType Typ;
        public String Tekst;
        public Object Value;
        public Int32 Pos;
        public Int32 Line;
        public Int32 Col;
        public Int32 Source;     // index of ParserArguments.SourceNames; -4 the command line

        public STToken With(Object Value, String Tekst)
        {
            STToken t = (STToken)MemberwiseClone();
            t.Value = Value;
            t.Tekst = Tekst;
            return t;
        }
    }

    /// <summary>
    /// Tokens with a cursor
    /// </summary>
    public class TokenList
    {
        public List<STToken> Items = new List<STToken>();
        public Int32 Index;

        public STToken it
        {
            get { return Items[Index]; }
        }

        public Boolean AdjustToZeroItem()
        {
            Index = 0;
            return Items.Count > 0;
        }

        public Boolean NextTo()
        {
            Index++;
            return Index < Items.Count;
        }
    }

    /// <summary>
    /// Splits ST text into tokens
    /// </summary>
    public class STTokenizer
    {
        // A group per token type, named as in STTokenType
        private static readonly Regex Lexer = new Regex(@"\G(?:(?<Time>(?i:TIME|T)#-?(?:[\d_.]+(?i:ms|[dhms]))+)|(?<Identifier>[A-Za-z_]\w*)" +
            @"|(?<Real>\d[\d_]*\.\d[\d_]*(?:[Ee][+-]?\d+)?)|(?<Integer>\d[\d_]*(?:#[\dA-Fa-f_]+)?)|(?<String>'(?:\$.|[^'$])*')" +
            @"|(?<Operator>:=|=>|<=|>=|<>|\*\*|\.\.|[-()\[\]+*/=<>&.:#])|(?<Comma>,)|(?<Semicolon>;))", RegexOptions.Singleline);
        private static readonly String[] Units = { "ms", "s", "m", "h", "d" };
        private static readonly Int64[] UnitMs = { 1, 1000, 60000, 3600000, 86400000 };
        private Int32 Flags;

        public STTokenizer(Int32 ScannerFlags)
        {
            Flags = ScannerFlags;
        }

        public TokenList TokenizeSTStream(Char[] Text, Int32 Source)
        {
            TokenList Result = new TokenList();
            String s = new String(Text);
            Int32 i = 0, Last = 0, Line = 1, LineStart = 0;
            while (true)
            {
                while (i < s.Length && Char.IsWhiteSpace(s[i]))
                    i++;
                if (i >= s.Length)
                    return Result;
                for (; Last < i; Last++)
                {
                    if (s[Last] == '\n')
                    {
                        Line++;
                        LineStart = Last + 1;
                    }
                }
                STToken t = new STToken { Typ = STTokenType.Unknown, Pos = i, Line = Line, Col = i - LineStart + 1, Source = Source };
                Int32 j = i + 1, Depth;
                Match m = Lexer.Match(s, i);
                if (String.CompareOrdinal(s, i, "//", 0, 2) == 0 && (Flags & 0x10) != 0)
                {
                    i = s.IndexOf('\n', i) < 0 ? s.Length : s.IndexOf('\n', i);
                    continue;
                }
                if (String.CompareOrdinal(s, i, "(*", 0, 2) == 0)
                {
                    // (* comment *), nested when enabled; (*$ pragma *)
                    for (j = i + 2, Depth = 1; Depth > 0 && j < s.Length; j++)
                    {
                        Int32 d = String.CompareOrdinal(s, j, "*)", 0, 2) == 0 ? -1 : String.CompareOrdinal(s, j, "(*", 0, 2) == 0 && (Flags & 0x20) != 0 ? 1 : 0;
                        Depth += d;
                        if (d != 0)
                            j++;
                    }
                    if (Depth == 0 && s[i + 2] != '$')
                    {
                        i = j;
                        continue;
                    }
                    if (Depth == 0)
                    {
                        t.Typ = STTokenType.Pragma;
                        t.Tekst = s.Substring(i + 3, j - i - 5);
                    }
                }
                else if (m.Success)
                {
                    j = i + m.Length;
                    for (STTokenType Typ = STTokenType.Identifier; Typ <= STTokenType.Semicolon; Typ++)
                    {
                        if (m.Groups[Typ.ToString()].Success)
                            t.Typ = Typ == STTokenType.Semicolon && (Flags & 0x02) != 0 ? STTokenType.Comma : Typ;
                    }
                    if (t.Typ == STTokenType.Identifier && (Flags & 0x80) != 0)
                        t.Tekst = m.Value.ToUpperInvariant();
                    if (t.Typ > STTokenType.Identifier && t.Typ < STTokenType.Operator)
                        t.Value = LiteralValue(t.Typ, m.Value.Replace("_", ""));
                    if (t.Value == null && t.Typ > STTokenType.Identifier && t.Typ < STTokenType.Operator)
                        t.Typ = STTokenType.Unknown;
                }
                t.Tekst = t.Tekst ?? s.Substring(i, j - i);
                Result.Items.Add(t);
                i = j;
            }
        }

        // The value of a literal, null when it is not valid
        private static Object LiteralValue(STTokenType Typ, String x)
        {
            try
            {
                Int32 h = x.IndexOf('#');
                if (Typ == STTokenType.Integer)
                    return h < 0 ? Int64.Parse(x) : Convert.ToInt64(x.Substring(h + 1), Int32.Parse(x.Substring(0, h)));
                if (Typ == STTokenType.Real)
                    return Double.Parse(x, CultureInfo.InvariantCulture);
                if (Typ == STTokenType.String)
                    return Regex.Replace(x.Substring(1, x.Length - 2), @"\$(.)", "$1");
                Double Ms = 0;
                foreach (Match it in Regex.Matches(x.Substring(h + 1), @"([\d.]+)(ms|[dhms])", RegexOptions.IgnoreCase))
                    Ms += Double.Parse(it.Groups[1].Value, CultureInfo.InvariantCulture) * UnitMs[Array.IndexOf(Units, it.Groups[2].Value.ToLowerInvariant())];
                return (Int64)Math.Round(x.Contains('-') ? -Ms : Ms);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
