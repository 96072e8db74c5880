/*
 * Second pass for one POU: a recursive-descent parser that walks the tokens T from P and turns
 * statements and expressions into virtual machine instructions. Body sends initial values to the
 * POU's init list and statements to its body list through the Code field, which every emitting
 * helper appends to. An expression yields an operand: a literal stays unloaded until Load stores
 * it, and each applied LCF function writes into a fresh hidden temporary added to the POU's
 * variables. Labels and hidden names share the POU's Counter, and Loops holds the exit labels of
 * the open loops.
 */
using System;
using System.Collections.Generic;

namespace CPDev.STComp05
{
    /// <summary>Statements and expressions: the code of each POU</summary>
    public partial class STParser
    {
        // Binary operators by precedence, lowest first, each with its LCF function
        private static readonly String[] Levels = { "OR:OR", "XOR:XOR", "AND:AND &:AND", "=:EQ <>:NE", "<:LT >:GT <=:LE >=:GE", "+:ADD -:SUB", "*:MUL /:DIV MOD:MOD" };
        /// <summary>
        /// Body switches this from fInitCode to fBodyCode, so any helper that emits code writes
        /// into whichever list is current at that moment.
        /// </summary>
        private InstructionList Code;
        /// <summary>
        /// Loop pushes and pops around each body, so the top is always the innermost open loop.
        /// </summary>
        private Stack<String> Loops;   // end labels of the loops that EXIT leaves

        // Pass 2: initial values into fInitCode, statements into fBodyCode
        private void Body()
        {
            // A block instance calls its block's ?INIT code on itself. Every other variable gets
            // its initial literal, zero when none, except the inputs of a function, which each
            // caller assigns.
            Code = Pou.fInitCode;
            foreach (STVariable v in Pou.Vars)
            {
                VMOperand Dst = VMOperand.Var(v);
                if (v.Block != null)
                    Sys("CALB", Dst, VMOperand.Lab(v.Block.Nazwa + "?INIT"));
                else if (Pou.TypeCat != STTypeCat.Function || v.Section != "VAR_INPUT")
                    Code.Mcd(Args.VMSpec, Dst, v.Init, v.Typ);
            }
            Code = Pou.fBodyCode;
            Loops = new Stack<String>();
            // Statements must stop exactly at the POU's closing keyword, and Expect checks that it
            // is the one stored in EndToken.
            P = Pou.BodyStart;
            Statements();
            Expect(Pou.EndToken.Tekst);
        }

        private void Statements()
        {
            // Besides END_ keywords, ELSE, ELSIF and UNTIL, a '-' or an integer token also ends a
            // list, because that starts the next CASE label such as '-1:' or '2:'. The last test
            // keeps P inside T.
            while (!T[P].Tekst.StartsWith("END_", StringComparison.OrdinalIgnoreCase) && !Is("ELSE") && !Is("ELSIF") && !Is("UNTIL")
                && !Is("-") && T[P].Typ != STTokenType.Integer && P < T.Count - 1)
                Statement();
        }

        private void Statement()
        {
            STToken At = T[P];
            String Top = null, End = null;
            // An instruction holding only the statement's first token goes in before any of its
            // code.
            Code.Add(new VMInstruction { Source = At });
            // A lone ';' is an empty statement; returning here skips the final Expect, which would
            // need a second ';'.
            if (Accept(";"))
                return;
            switch (At.Tekst.ToUpperInvariant())
            {
                case "IF":
                    // Each IF or ELSIF tests with JZ to its own Next label and jumps to End after
                    // its statements, so exactly one branch runs. IF a THEN x ELSIF b THEN y ELSE
                    // z END_IF gives JZ a,N1; x; JMP End; N1: JZ b,N2; y; JMP End; N2: z; End:.
                    End = NewLabel();
                    do
                    {
                        // This skips IF on the first pass and ELSIF on later passes.
                        P++;
                        VMOperand c = Condition();
                        Expect("THEN");
                        String Next = NewLabel();
                        Sys("JZ", c, VMOperand.Lab(Next));
                        Statements();
                        Sys("JMP", VMOperand.Lab(End));
                        Code.PutLabel(Next);
                    }
                    while (Is("ELSIF"));
                    if (Accept("ELSE"))
                        Statements();
                    Expect("END_IF");
                    break;
                case "CASE":
                    P++;
                    End = NewLabel();
                    VMOperand s = Expr(0);
                    // The selector is evaluated once. A literal selector is stored in a temporary
                    // of its default type, so every comparison reads the same operand from memory.
                    s = Load(s, s.Typ ?? DefaultType(s.Literal), null);
                    Expect("OF");
                    while (!Is("ELSE") && !Is("END_CASE"))
                    {
                        // Every label of a list jumps to Match when it holds, and the list ends
                        // with JMP Next. CASE x OF 1,3..5: s gives JNZ EQ(x,1),M; JNZ
                        // AND(GE(x,3),LE(x,5)),M; JMP N; M: s; JMP End; N:.
                        String Match = NewLabel(), Next = NewLabel();
                        do
                        {
                            STToken Lt = T[P];
                            VMOperand a = Constant();
                            // Constant allows only literals, optionally negative, so both bounds
                            // of a range are fixed values.
                            Sys("JNZ", Accept("..") ? Apply("AND", Lt, Apply("GE", Lt, s, a), Apply("LE", Lt, s, Constant())) : Apply("EQ", Lt, s, a), VMOperand.Lab(Match));
                        }
                        while (Accept(","));
                        Expect(":");
                        Sys("JMP", VMOperand.Lab(Next));
                        Code.PutLabel(Match);
                        Statements();
                        Sys("JMP", VMOperand.Lab(End));
                        Code.PutLabel(Next);
                    }
                    if (Accept("ELSE"))
                        Statements();
                    Expect("END_CASE");
                    break;
                case "FOR":
                    P++;
                    End = NewLabel();
                    STToken Vt = T[P];
                    VMOperand i = Designator();
                    Expect(":=");
                    // The start value is assigned once. Top sits before the limit, so the limit
                    // expression is evaluated again on every pass.
                    Assign(i, Expr(0), Vt);
                    Expect("TO");
                    Code.PutLabel(Top = NewLabel());
                    VMOperand Limit = Expr(0);
                    // Without BY the step is the integer literal 1.
                    VMOperand Step = Accept("BY") ? Constant() : new VMOperand { Tekst = "1", Literal = new STToken { Typ = STTokenType.Integer, Value = 1L } };
                    Expect("DO");
                    // A step of zero or more leaves when i > limit, so FOR i := 1 TO 3 runs i = 1,
                    // 2, 3 and leaves with i = 4. A negative step leaves when i < limit, so FOR i
                    // := 10 TO 1 BY -2 runs 10, 8, 6, 4, 2 and leaves at 0.
                    Sys("JNZ", Apply(Convert.ToDouble(Step.Literal.Value) < 0 ? "LT" : "GT", Vt, i, Limit), VMOperand.Lab(End));
                    Loop(End, "END_FOR");
                    // The step is added after the body, and EXIT skips this by jumping to End.
                    Assign(i, Apply("ADD", Vt, i, Step), Vt);
                    Sys("JMP", VMOperand.Lab(Top));
                    break;
                case "WHILE":
                    P++;
                    End = NewLabel();
                    // The condition is tested at Top before each pass, so a false condition at the
                    // start runs the body zero times.
                    Code.PutLabel(Top = NewLabel());
                    VMOperand w = Condition();
                    Expect("DO");
                    Sys("JZ", w, VMOperand.Lab(End));
                    Loop(End, "END_WHILE");
                    Sys("JMP", VMOperand.Lab(Top));
                    break;
                case "REPEAT":
                    P++;
                    End = NewLabel();
                    Code.PutLabel(Top = NewLabel());
                    // The body always runs once, and JZ jumps back to Top while the UNTIL
                    // condition is false. End is placed after END_REPEAT, so EXIT lands there.
                    Loop(End, "UNTIL");
                    Sys("JZ", Condition(), VMOperand.Lab(Top));
                    Expect("END_REPEAT");
                    break;
                case "EXIT":
                    P++;
                    // Only a FOR, WHILE or REPEAT body has pushed a label. The jump leaves only
                    // the innermost loop.
                    if (Loops.Count == 0)
                        throw new STParseError(At, "EXIT outside a loop");
                    Sys("JMP", VMOperand.Lab(Loops.Peek()));
                    break;
                case "RETURN":
                    P++;
                    Sys("RETURN");
                    break;
                default:
                    // An identifier followed by '(' is a call statement, and any value it yields
                    // is dropped. Anything else must be an assignment. Math.Min keeps the
                    // look-ahead at the last token.
                    if (T[Math.Min(P + 1, T.Count - 1)].Tekst == "(")
                        Call();
                    else
                    {
                        VMOperand Dst = Designator();
                        Expect(":=");
                        Assign(Dst, Expr(0), At);
                    }
                    break;
            }
            // The End labels of IF, CASE and loops go after all of the statement's code, which is
            // where JMP End, JZ End and EXIT land.
            if (End != null)
                Code.PutLabel(End);
            Expect(";");
        }

        private void Loop(String End, String EndKeyword)
        {
            Loops.Push(End);
            Statements();
            Loops.Pop();
            Expect(EndKeyword);
        }

        /// <summary>
        /// The value must be BOOL. A literal TRUE or FALSE is stored into a temporary, so the jump
        /// always tests an operand in memory.
        /// </summary>
        private VMOperand Condition()
        {
            STToken At = T[P];
            VMOperand c = Expr(0);
            VMType Bool = Args.VMSpec.Types["BOOL"];
            Check(c, Bool, At);
            return Load(c, Bool, null);
        }

        // Dst := v; a temporary that the last instruction has just written is replaced by Dst
        private void Assign(VMOperand Dst, VMOperand v, STToken At)
        {
            // The last element of the path is the one written, so a.b := e is refused when b is
            // constant, whatever a is.
            if (Dst.Path[Dst.Path.Count - 1].Constant)
                throw new STParseError(At, "Assignment to constant '{0}'", Dst.Tekst);
            Check(v, Dst.Typ, At);
            VMInstruction Last = Code[Code.Count - 1];
            // When the value is the temporary that the last instruction has just written, and it
            // is still the POU's last variable, that instruction writes Dst instead and the
            // temporary is dropped. So x := a + b emits one ADD into x rather than an ADD into ?T
            // followed by MEMCP.
            if (Last.Args.Length > 0 && Last.Args[0] == v && v.Path[0] == Pou.Vars[Pou.Vars.Count - 1])
            {
                Last.Args[0] = Dst;
                Pou.Vars.RemoveAt(Pou.Vars.Count - 1);
            }
            else
                Load(v, Dst.Typ, Dst);
        }

        // Puts a value into memory: a literal into Dst or a new temporary, a variable into Dst when given
        private VMOperand Load(VMOperand v, VMType Typ, VMOperand Dst)
        {
            // A variable given without Dst is returned as it is, with no code. A literal always
            // gets stored, into Dst or into a new temporary of Typ.
            if (v.Literal != null)
            {
                Dst = Dst ?? Temp(Typ);
                Code.Mcd(Args.VMSpec, Dst, v.Literal, Typ);
            }
            else if (Dst != null)
                Sys("MEMCP", Dst, v, VMOperand.Num(Typ.Size, 2));
            return Dst ?? v;
        }

        /// <summary>
        /// Level n parses operands of level n+1 and joins them from left to right, so a - b - c is
        /// (a - b) - c, and a OR b AND c is OR(a, AND(b, c)). Past the last level parsing falls to
        /// Unary.
        /// </summary>
        private VMOperand Expr(Int32 Level)
        {
            if (Level == Levels.Length)
                return Unary();
            VMOperand a = Expr(Level + 1);
            String Op;
            // Each entry of Levels is written as text:function. The first entry whose text matches
            // the current token wins, and T[P++] hands the operator token to Apply for its
            // messages.
            while ((Op = Array.Find(Levels[Level].Split(' '), it => Is(it.Split(':')[0]))) != null)
                a = Apply(Op.Split(':')[1], T[P++], a, Expr(Level + 1));
            return a;
        }

        private VMOperand Unary()
        {
            STToken Op = T[P];
            if (!Accept("-") && !Accept("NOT"))
            {
                VMOperand a = Primary();
                // '**' binds tighter than unary minus and NOT and chains from the left, so -2**2
                // is -(2**2) and a**b**c is (a**b)**c.
                while (Is("**"))
                    a = Apply("EXPT", T[P++], a, Primary());
                return a;
            }
            VMOperand v = Unary();
            // A minus before a number, real or time literal folds into a negative literal, which
            // costs no NEG instruction and stays acceptable to Constant. A literal with the
            // Identifier token type is not folded.
            if (Op.Tekst == "-" && v.Literal != null && v.Literal.Typ != STTokenType.Identifier)
                return Negate(v);
            return Apply(Op.Tekst == "-" ? "NEG" : "NOT", Op, v);
        }

        private VMOperand Primary()
        {
            if (Accept("("))
            {
                VMOperand v = Expr(0);
                Expect(")");
                return v;
            }
            STToken t = T[P];
            // TRUE and FALSE become literals of value 1 and 0 that keep their text.
            if (Is("TRUE") || Is("FALSE"))
                t = t.With(Is("TRUE") ? 1L : 0L, t.Tekst);
            else if (t.Typ != STTokenType.Integer && t.Typ != STTokenType.Real && t.Typ != STTokenType.Time)
            {
                if (T[Math.Min(P + 1, T.Count - 1)].Tekst != "(")
                    return Designator();
                // A call of a block instance yields null, so it is refused here as a value.
                return Call() ?? throw new STParseError(t, "'{0}' is not a value", t.Tekst);
            }
            P++;
            // A literal is only consumed and emits no code.
            return new VMOperand { Literal = t, Tekst = t.Tekst };
        }

        // [-] literal: initial values, CASE labels, FOR steps
        private VMOperand Constant()
        {
            STToken At = T[P];
            // Unary folds a leading minus into a literal. A variable or an expression such as 2**3
            // yields a temporary and is refused.
            VMOperand v = Unary();
            if (v.Literal == null)
                throw new STParseError(At, "Literal expected but '{0}' found", At.Tekst);
            return v;
        }

        private static VMOperand Negate(VMOperand v)
        {
            // A Double is negated as a Double, and any other value is taken as Int64.
            Object Value = v.Literal.Value is Double ? -(Double)v.Literal.Value : (Object)(-(Int64)v.Literal.Value);
            return new VMOperand { Literal = v.Literal.With(Value, "-" + v.Tekst), Tekst = "-" + v.Tekst };
        }

        private VMOperand Designator()
        {
            STToken At = Ident();
            String Name = At.Tekst;
            // The first name is searched in the POU's own variables and, only in a program, among
            // the globals. Each '.name' after it must be a variable of the previous element's
            // block, so T1.Q gives the path [T1, Q], and the whole path is marked Used.
            STVariable v = Pou.Vars.Find(it => Same(it.Nazwa, Name)) ?? (Pou.TypeCat == STTypeCat.Program ? FindGlobal(Name) : null);
            List<STVariable> Path = new List<STVariable> { v };
            while (v != null && Accept("."))
            {
                Name = Ident().Tekst;
                v = v.Block == null ? null : v.Block.Vars.Find(it => Same(it.Nazwa, Name));
                Path.Add(v);
            }
            if (v == null)
                throw new STParseError(At, "Undeclared identifier '{0}'", Name);
            // A name whose Typ is null, such as a bare block instance, is not a value.
            if (v.Typ == null)
                throw new STParseError(At, "'{0}' is not a value", Name);
            Path.ForEach(it => it.Used = true);
            return VMOperand.Var(Path.ToArray());
        }

        // A call of a function block instance, a function, an LCF function or a conversion S_TO_T
        private VMOperand Call()
        {
            STToken At = T[P];
            // The name is matched both as a global function and as a block instance declared in
            // this POU.
            STPou Fun = (STPou)Args.GlobalRoot.Lista.Find(it => it.TypeCat == STTypeCat.Function && Same(it.Nazwa, At.Tekst));
            STVariable Inst = Pou.Vars.Find(it => Same(it.Nazwa, At.Tekst) && it.Block != null);
            if (Inst != null || Fun != null)
            {
                P++;
                if (Inst == null)
                {
                    // Each function call gets its own hidden frame ?F, added to the POU's
                    // variables and to Uses. The call's value is the function's first variable
                    // read in that frame.
                    Inst = new STVariable { Nazwa = "?F" + ++Pou.Counter, Block = Fun, Section = "VAR" };
                    Pou.Vars.Add(Inst);
                    Pou.Uses.Add(Fun);
                }
                Inst.Used = true;
                CallArgs(Inst.Block, Inst, At);
                return Fun == null ? null : VMOperand.Var(Inst, Fun.Vars[0]);
            }
            String Name = Ident().Tekst;
            List<VMOperand> a = new List<VMOperand>();
            Expect("(");
            do
                a.Add(Expr(0));
            while (Accept(","));
            Expect(")");
            // A name X_TO_Y whose two halves are both VM types, called with one argument, is a
            // conversion. For INT_TO_REAL(i), i is checked as INT and loaded, then CONV is emitted
            // with a REAL result.
            Int32 To = Name.IndexOf("_TO_", StringComparison.OrdinalIgnoreCase);
            VMType S, D;
            VMFunction f;
            if (To > 0 && a.Count == 1 && Args.VMSpec.Types.TryGetValue(Name.Substring(0, To), out S)
                && Args.VMSpec.Types.TryGetValue(Name.Substring(To + 4), out D))
            {
                Check(a[0], S, At);
                VMOperand Src = Load(a[0], S, null);
                // CONV has the target's type id, then the source and the source's type id
                VMOperand r = Apply("CONV", At, new VMOperand { Typ = D });
                Code[Code.Count - 1].Args = new VMOperand[] { r, Src, new VMOperand { Tekst = S.Nazwa, Size = 1, Data = new Byte[] { S.Id } } };
                return r;
            }
            if (!Args.VMSpec.Functions.TryGetValue(Name, out f))
                throw new STParseError(At, "Undeclared identifier '{0}'", Name);
            // A one-argument function takes exactly one. For a two-argument function, extra
            // arguments fold from the left, so ADD(a, b, c) becomes ADD(ADD(a, b), c).
            if (a.Count < f.Args || (f.Args == 1 && a.Count > 1))
                throw new STParseError(At, "Wrong number of parameters in call of '{0}'", Name);
            VMOperand Result = f.Args == 1 ? Apply(Name, At, a[0]) : a[0];
            for (Int32 k = 1; k < a.Count; k++)
                Result = Apply(Name, At, Result, a[k]);
            return Result;
        }

        // (IN := e, PT := e, Q => v) or positional (e, e); outputs are copied after the call
        private void CallArgs(STPou Block, STVariable Base, STToken At)
        {
            // A positional argument fills the VAR_INPUT whose index equals the count of inputs
            // given so far. 'name :=' picks an input by name and 'name =>' picks an output.
            List<STVariable> Inputs = Block.Vars.FindAll(it => it.Section == "VAR_INPUT");
            List<STVariable> Given = new List<STVariable>();
            List<Action> Outputs = new List<Action>();
            Expect("(");
            while (!Accept(")"))
            {
                // A comma is required before every argument except the first.
                if (Given.Count + Outputs.Count > 0)
                    Expect(",");
                STToken Pt = T[P];
                STVariable Par = Given.Count < Inputs.Count ? Inputs[Given.Count] : null;
                String Op = T[Math.Min(P + 1, T.Count - 1)].Tekst;
                if (Op == ":=" || Op == "=>")
                {
                    String Name = Ident().Tekst;
                    // This skips the ':=' or '=>' after the parameter name.
                    P++;
                    Par = Block.Vars.Find(it => Same(it.Nazwa, Name) && it.Section == (Op == ":=" ? "VAR_INPUT" : "VAR_OUTPUT"));
                }
                if (Par == null)
                    throw new STParseError(Pt, "'{0}' is not a parameter of '{1}'", Pt.Tekst, Block.Nazwa);
                // The operand addresses the parameter inside this instance or frame; for example,
                // Base T1 and Par Q give T1.Q.
                VMOperand Src = VMOperand.Var(Base, Par);
                if (Op == "=>")
                {
                    VMOperand Dst = Designator();
                    // Output copies are kept as actions and run only after CALB, so they read the
                    // values the call produced.
                    Outputs.Add(() => Assign(Dst, Src, Pt));
                }
                else
                {
                    // The input is written straight into the instance's parameter, and Assign may
                    // redirect the instruction that computed it.
                    Assign(Src, Expr(0), Pt);
                    Given.Add(Par);
                }
            }
            foreach (STVariable it in Inputs)
            {
                // A missing input is an error for a function always, and for a function block
                // unless bit 0x800 of CompilerFlags is set.
                if (!Given.Contains(it) && ((Args.CompilerFlags & 0x800) == 0 || Block.TypeCat == STTypeCat.Function))
                    throw new STParseError(At, "Missing parameter '{0}' in call of '{1}'", it.Nazwa, At.Tekst);
            }
            Sys("CALB", VMOperand.Var(Base), VMOperand.Lab(Block.Nazwa + "?CODE"));
            Outputs.ForEach(it => it());
        }

        // An LCF function applied to operands of one type; the result goes into a new temporary
        private VMOperand Apply(String Name, STToken At, params VMOperand[] Ops)
        {
            VMFunction f;
            if (!Args.VMSpec.Functions.TryGetValue(Name, out f))
                throw new STParseError(At, "'{0}' is not defined by the virtual machine", Name);
            // The type comes from the first typed operand, tried first then last, or else from the
            // first literal. In 1 + x it is x's type, in 1 + 2 it is INT, and in 2.5 + 1 it is
            // REAL.
            VMType Typ = Ops[0].Typ ?? Ops[Ops.Length - 1].Typ ?? DefaultType(Ops[0].Literal);
            if (Array.IndexOf(f.Kinds, Typ.Kind) < 0)
                throw new STParseError(At, "'{0}' is not defined for '{1}' by the virtual machine", f.Nazwa, Typ.Nazwa);
            VMOperand[] a = new VMOperand[Ops.Length + 1];
            for (Int32 i = 0; i < Ops.Length; i++)
            {
                Check(Ops[i], Typ, At);
                // Every operand must fit that type, and each literal is stored into its own
                // temporary.
                a[i + 1] = Load(Ops[i], Typ, null);
            }
            // The result is of the function's Result type when that is set, otherwise of the
            // operand type. The instruction's code bytes are the function group and the type id,
            // with the result as its first argument.
            a[0] = Temp(f.Result != "" ? Args.VMSpec.Types[f.Result] : Typ);
            Code.Add(new VMInstruction { Mnemonic = f.Nazwa + "." + Typ.Nazwa, Code = new Byte[] { f.Group, Typ.Id }, Args = a });
            return a[0];
        }

        private void Check(VMOperand v, VMType Typ, STToken At)
        {
            VMType Has = v.Typ ?? DefaultType(v.Literal);
            // A typed operand needs exactly the target type. A literal passes when its default
            // kind matches, and an integer literal also passes for a kind found in the text 'UINT
            // BIT REAL', so x := 5 works for a REAL x.
            if (v.Typ != null ? v.Typ != Typ : Has.Kind != Typ.Kind && !(v.Literal.Typ == STTokenType.Integer && "UINT BIT REAL".Contains(Typ.Kind)))
                throw new STParseError(At, "Type mismatch: '{0}' and '{1}'", Typ.Nazwa, Has.Nazwa);
        }

        // The type of a literal alone
        private VMType DefaultType(STToken Lit)
        {
            // Integer gives INT, Real gives REAL, Time gives TIME, and any other token type, as
            // with TRUE and FALSE, gives BOOL.
            return Args.VMSpec.Types[Lit.Typ == STTokenType.Integer ? "INT" : Lit.Typ == STTokenType.Real ? "REAL" : Lit.Typ == STTokenType.Time ? "TIME" : "BOOL"];
        }

        // The bytes of a literal (zero when null) in a type of the virtual machine
        public static Byte[] LiteralData(STToken Lit, VMType Typ)
        {
            Object Value = Lit == null ? 0L : Lit.Value;
            // A non-REAL type takes the first Typ.Size bytes of the Int64 value in the machine's
            // byte order. On a little-endian machine, 300 stored in a one-byte type keeps 44 and
            // -1 in two bytes gives FF FF. A 4-byte REAL is stored as a float and any other REAL
            // as a double.
            Byte[] b = Typ.Kind != "REAL" ? BitConverter.GetBytes(Convert.ToInt64(Value)) : Typ.Size == 4 ?
                BitConverter.GetBytes(Convert.ToSingle(Value)) : BitConverter.GetBytes(Convert.ToDouble(Value));
            return b[0..Typ.Size];
        }

        private VMOperand Temp(VMType Typ)
        {
            // A temporary is always appended as the POU's last variable, and Assign relies on that
            // to drop it again.
            STVariable v = new STVariable { Nazwa = "?T" + ++Pou.Counter, Typ = Typ, Section = "VAR" };
            Pou.Vars.Add(v);
            return VMOperand.Var(v);
        }

        private String NewLabel()
        {
            // Labels carry the POU name and share Counter with the hidden variables, so no two
            // labels of one POU get the same number.
            return Pou.Nazwa + "?L" + ++Pou.Counter;
        }

        private void Sys(String Name, params VMOperand[] Ops)
        {
            Code.Sys(Args.VMSpec, Name, Ops);
        }

        private Boolean Is(String Text)
        {
            return Same(T[P].Tekst, Text);
        }

        private Boolean Accept(String Text)
        {
            if (!Is(Text))
                return false;
            P++;
            return true;
        }

        private STToken Expect(String Text)
        {
            if (!Is(Text))
                throw new STParseError(T[P], "'{0}' expected but '{1}' found", Text, T[P].Tekst);
            // This returns the consumed token and moves past it. On a mismatch the error points at
            // the token that was found instead.
            return T[P++];
        }

        private STToken Ident()
        {
            if (T[P].Typ != STTokenType.Identifier)
                throw new STParseError(T[P], "Identifier expected but '{0}' found", T[P].Tekst);
            return T[P++];
        }
    }
}
