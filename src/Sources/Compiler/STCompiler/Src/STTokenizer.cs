using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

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
        private static readonly String[] Operators = { ":=", "=>", "<=", ">=", "<>", "**", "..",
            "(", ")", "[", "]", "+", "-", "*", "/", "=", "<", ">", "&", ".", ":", "#" };
        private Int32 Flags;

        public STTokenizer(Int32 ScannerFlags)
        {
            Flags = ScannerFlags;
        }

        public TokenList TokenizeSTStream(Char[] Text, Int32 Source)
        {
            TokenList Result = new TokenList();
            Int32 Len = Text.Length, i = 0, Line = 1, LineStart = 0;
            while (true)
            {
                for (; i < Len && Char.IsWhiteSpace(Text[i]); i++)
                {
                    if (Text[i] == '\n')
                    {
                        Line++;
                        LineStart = i + 1;
                    }
                }
                if (i >= Len)
                    break;
                STToken t = new STToken { Pos = i, Line = Line, Col = i - LineStart + 1, Source = Source, Typ = STTokenType.Unknown };
                Char c = Text[i];
                Char n = i + 1 < Len ? Text[i + 1] : '\0';
                Int32 j = i + 1;
                if (c == '(' && n == '*')
                {
                    Int32 Depth = 0;
                    for (j = i; j + 1 < Len; j++)
                    {
                        if (Text[j] == '(' && Text[j + 1] == '*' && (Depth == 0 || (Flags & 0x20) != 0))
                        {
                            Depth++;
                            j++;
                        }
                        else if (Text[j] == '*' && Text[j + 1] == ')' && --Depth == 0)
                            break;
                        if (Text[j] == '\n')
                        {
                            Line++;
                            LineStart = j + 1;
                        }
                    }
                    j += 2;
                    if (Depth == 0 && i + 2 < Len && Text[i + 2] == '$')
                    {
                        t.Typ = STTokenType.Pragma;
                        t.Tekst = new String(Text, i + 3, j - i - 5);
                    }
                    else if (Depth == 0)
                    {
                        i = j;
                        continue;
                    }
                    j = Math.Min(j, Len);
                }
                else if (c == '/' && n == '/' && (Flags & 0x10) != 0)
                {
                    while (i < Len && Text[i] != '\n')
                        i++;
                    continue;
                }
                else if (Char.IsLetter(c) || c == '_')
                {
                    while (j < Len && (Char.IsLetterOrDigit(Text[j]) || Text[j] == '_'))
                        j++;
                    String Id = new String(Text, i, j - i);
                    if (j < Len && Text[j] == '#' && (Id.ToUpperInvariant() == "T" || Id.ToUpperInvariant() == "TIME"))
                        j = ScanTime(Text, j + 1, t);
                    else
                    {
                        t.Typ = STTokenType.Identifier;
                        t.Tekst = (Flags & 0x80) != 0 ? Id.ToUpperInvariant() : Id;
                    }
                }
                else if (Char.IsDigit(c))
                    j = ScanNumber(Text, i, t);
                else if (c == '\'')
                {
                    StringBuilder s = new StringBuilder();
                    for (; j < Len && Text[j] != '\''; j++)
                    {
                        if (Text[j] == '$' && j + 1 < Len)
                            j++;
                        s.Append(Text[j]);
                    }
                    if (j++ < Len)
                    {
                        t.Typ = STTokenType.String;
                        t.Value = s.ToString();
                    }
                    j = Math.Min(j, Len);
                }
                else if (c == ',' || (c == ';' && (Flags & 0x02) != 0))
                    t.Typ = STTokenType.Comma;
                else if (c == ';')
                    t.Typ = STTokenType.Semicolon;
                else
                {
                    foreach (String op in Operators)
                    {
                        if (op[0] == c && (op.Length == 1 || op[1] == n))
                        {
                            t.Typ = STTokenType.Operator;
                            j = i + op.Length;
                            break;
                        }
                    }
                }
                if (t.Tekst == null)
                    t.Tekst = new String(Text, i, j - i);
                Result.Items.Add(t);
                i = j;
            }
            return Result;
        }

        // [0-9_]+ [# [0-9A-Fa-f_]+] | [0-9_]+ . [0-9_]+ [E [+-] [0-9]+]
        private static Int32 ScanNumber(Char[] Text, Int32 i, STToken t)
        {
            Int32 j = SkipDigits(Text, i, false);
            String Digits = new String(Text, i, j - i).Replace("_", "");
            try
            {
                if (j < Text.Length && Text[j] == '#')
                {
                    Int32 k = SkipDigits(Text, j + 1, true);
                    t.Value = Convert.ToInt64(new String(Text, j + 1, k - j - 1).Replace("_", ""), Int32.Parse(Digits));
                    t.Typ = STTokenType.Integer;
                    return k;
                }
                if (j + 1 < Text.Length && Text[j] == '.' && Char.IsDigit(Text[j + 1]))
                {
                    j = SkipDigits(Text, j + 1, false);
                    if (j + 1 < Text.Length && (Text[j] == 'E' || Text[j] == 'e'))
                    {
                        Int32 k = j + 1 < Text.Length && (Text[j + 1] == '+' || Text[j + 1] == '-') ? j + 2 : j + 1;
                        if (k < Text.Length && Char.IsDigit(Text[k]))
                            j = SkipDigits(Text, k, false);
                    }
                    t.Value = Double.Parse(new String(Text, i, j - i).Replace("_", ""), CultureInfo.InvariantCulture);
                    t.Typ = STTokenType.Real;
                    return j;
                }
                t.Value = Int64.Parse(Digits, CultureInfo.InvariantCulture);
                t.Typ = STTokenType.Integer;
            }
            catch (Exception)
            {
                t.Typ = STTokenType.Unknown;
            }
            return j;
        }

        private static Int32 SkipDigits(Char[] Text, Int32 j, Boolean Hex)
        {
            while (j < Text.Length && (Char.IsDigit(Text[j]) || Text[j] == '_' || (Hex && Uri.IsHexDigit(Text[j]))))
                j++;
            return j;
        }

        // T#1d2h3m4s5ms, fractions allowed (t#1.5s), optional minus after '#'
        private static Int32 ScanTime(Char[] Text, Int32 j, STToken t)
        {
            Boolean Minus = j < Text.Length && Text[j] == '-';
            Double Ms = 0;
            if (Minus)
                j++;
            while (j < Text.Length && Char.IsDigit(Text[j]))
            {
                STToken Num = new STToken();
                Int32 k = ScanNumber(Text, j, Num);
                String Unit = new String(Text, k, Math.Min(2, Text.Length - k)).ToLowerInvariant();
                Int32 Mult = Unit.StartsWith("ms") ? 1 : Unit.StartsWith("d") ? 86400000 : Unit.StartsWith("h") ? 3600000
                    : Unit.StartsWith("m") ? 60000 : Unit.StartsWith("s") ? 1000 : 0;
                if (Mult == 0 || Num.Typ == STTokenType.Unknown)
                {
                    t.Typ = STTokenType.Unknown;
                    return k;
                }
                Ms += Convert.ToDouble(Num.Value) * Mult;
                j = k + (Mult == 1 ? 2 : 1);
                t.Typ = STTokenType.Time;
            }
            t.Value = (Int64)Math.Round(Minus ? -Ms : Ms);
            return j;
        }
    }
}
