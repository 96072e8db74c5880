/*
 * Turns ST text into tokens with one regular expression anchored by \G, so each match starts where
 * the last one ended; the named group that matched gives the token type. Scanner flags shape both
 * the pattern (line comments, nested comments) and the output (semicolons as commas, upper-case
 * identifiers). Literals get a parsed Value, and one that fails to parse becomes Unknown.
 * TokenList wraps the result with a cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CPDev.STComp05
{
    public enum STTokenType { Identifier, Integer, Real, Time, String, Operator, Comma, Semicolon, Pragma, Unknown }

    /// <summary>A token of ST text. Value: Int64 for Integer, Double for Real, Int64 milliseconds for Time, the text for String</summary>
    public class STToken
    {
        public STTokenType Typ;
        public String Tekst;
        public Object Value;
        public Int32 Pos;
        public Int32 Line;
        public Int32 Col;
        public Int32 Source;     // index of ParserArguments.SourceNames; -4 the command line

        /// <summary>
        /// A copy with the same position and source, used for the end-of-file sentinel.
        /// </summary>
        public STToken With(Object Value, String Tekst)
        {
            STToken t = (STToken)MemberwiseClone();
            t.Value = Value;
            t.Tekst = Tekst;
            return t;
        }
    }

    /// <summary>Tokens with a cursor</summary>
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
            // False for an empty list, where it would fail.
            return Items.Count > 0;
        }

        public Boolean NextTo()
        {
            Index++;
            // Advances first, then tells whether the cursor is still inside the list.
            return Index < Items.Count;
        }
    }

    /// <summary>Splits ST text into tokens</summary>
    public class STTokenizer
    {
        // A group per token type, named as in STTokenType; Skip: white space and comments (%C is a comment's text)
        private const String Pattern = @"\G(?:(?<Skip>\s+|\(\*(?!\$)%C\*\)%S)|(?<Pragma>\(\*\$(?<Text>%C)\*\))|(?<Unknown>\(\*.*)" +
            @"|(?<Time>(?i:TIME|T)#-?(?:[\d_.]+(?i:ms|[dhms]))+)|(?<Identifier>[A-Za-z_]\w*)|(?<Real>\d[\d_]*\.\d[\d_]*(?:[Ee][+-]?\d+)?)" +
            @"|(?<Integer>\d[\d_]*(?:#[\dA-Fa-f_]+)?)|(?<String>'(?:\$.|[^'$])*')|(?<Operator>:=|=>|<=|>=|<>|\*\*|\.\.|[-()\[\]+*/=<>&.:#])" +
            @"|(?<Comma>,)|(?<Semicolon>;)|(?<Unknown>.))";
        /// <summary>
        /// Parallel arrays: a unit's index in Units picks its factor in UnitMs.
        /// </summary>
        private static readonly String[] Units = { "ms", "s", "m", "h", "d" };
        private static readonly Int64[] UnitMs = { 1, 1000, 60000, 3600000, 86400000 };
        private Int32 Flags;
        private Regex Lexer;

        public STTokenizer(Int32 ScannerFlags)
        {
            Flags = ScannerFlags;
            // Bit 0x10 adds // line comments to Skip. Bit 0x20 makes %C a balancing-group pattern,
            // so "(* a (* b *) c *)" is one comment; otherwise the lazy .*? ends it at the first
            // "*)".
            Lexer = new Regex(Pattern.Replace("%S", (Flags & 0x10) != 0 ? "|//[^\n]*" : "").Replace("%C", (Flags & 0x20) != 0 ?
                @"(?>\(\*(?<d>)|\*\)(?<-d>)|(?!\(\*|\*\)).)*(?(d)(?!))" : ".*?"), RegexOptions.Singleline);
        }

        public TokenList TokenizeSTStream(Char[] Text, Int32 Source)
        {
            TokenList Result = new TokenList();
            String s = new String(Text);
            Int32 Last = 0, Line = 1, LineStart = 0;
            // The last alternative matches any single character, so matches cover the whole text
            // with no gaps and Last can catch up to each match.
            for (Match m = Lexer.Match(s); m.Success; m = m.NextMatch())
            {
                // Newlines are counted only up to the current match, which keeps Col 1-based
                // within its line.
                for (; Last < m.Index; Last++)
                {
                    if (s[Last] == '\n')
                    {
                        Line++;
                        LineStart = Last + 1;
                    }
                }
                STToken t = new STToken { Tekst = m.Value, Pos = m.Index, Line = Line, Col = m.Index - LineStart + 1, Source = Source };
                for (STTokenType Typ = STTokenType.Identifier; Typ <= STTokenType.Unknown; Typ++)
                {
                    if (m.Groups[Typ.ToString()].Success)
                        t.Typ = Typ == STTokenType.Semicolon && (Flags & 0x02) != 0 ? STTokenType.Comma : Typ;
                }
                if (t.Typ == STTokenType.Identifier && (Flags & 0x80) != 0)
                    t.Tekst = m.Value.ToUpperInvariant();
                if (t.Typ == STTokenType.Pragma)
                    t.Tekst = m.Groups["Text"].Value;
                // Integer, Real, Time and String get a Value; underscores are dropped except in
                // strings, so "16#FF_FF" gives 65535.
                if (t.Typ > STTokenType.Identifier && t.Typ < STTokenType.Operator && (t.Value = LiteralValue(t.Typ, t.Typ == STTokenType.String ? m.Value : m.Value.Replace("_", ""))) == null)
                    t.Typ = STTokenType.Unknown;
                // Skipped matches still move Last, so lines stay counted through comments and
                // blanks.
                if (!m.Groups["Skip"].Success)
                    Result.Items.Add(t);
            }
            return Result;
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
                    return Regex.Replace(x.Substring(1, x.Length - 2), @"\$([\dA-Fa-f]{2}|.)", e => e.Length > 2 ? ((Char)Convert.ToByte(e.Value.Substring(1), 16)).ToString()
                        : (e.Value[1] + "\n\n\f\r\t")["LNPRT".IndexOf(Char.ToUpperInvariant(e.Value[1])) + 1].ToString());
                Double Ms = 0;
                // Each number is multiplied by its unit and summed: "T#1h30m" gives 3600000 +
                // 1800000 = 5400000; ms is tried before m.
                foreach (Match it in Regex.Matches(x.Substring(h + 1), @"([\d.]+)(ms|[dhms])", RegexOptions.IgnoreCase))
                    Ms += Double.Parse(it.Groups[1].Value, CultureInfo.InvariantCulture) * UnitMs[Array.IndexOf(Units, it.Groups[2].Value.ToLowerInvariant())];
                // A minus anywhere in the literal makes the whole time negative.
                return (Int64)Math.Round(x.Contains('-') ? -Ms : Ms);
            }
            catch (Exception)
            {
                // A parse failure or overflow gives null, which makes the token Unknown.
                return null;
            }
        }
    }
}
