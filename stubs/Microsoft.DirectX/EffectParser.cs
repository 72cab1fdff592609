// Stand-in for Managed DirectX 9: the part of the Direct3DX effect compiler that reads an .fx source's top-level
// declarations (tokenizer + recursive descent). Comments and preprocessor lines are skipped, struct definitions
// and function bodies are skipped by balanced brackets; variables, annotations and techniques are recorded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>
    /// Tokenizes the whole source first, then walks the token list with one cursor. Each non-static
    /// global variable becomes a parameter handle with its array size, semantic, annotations and a
    /// constant-folded numeric or string initial value; each technique keeps its named passes, and
    /// each function name is recorded. Struct bodies, function bodies, pass bodies and object
    /// initializers are skipped by bracket matching, so structs expose no members and passes carry
    /// no states, unlike the D3DX compiler.
    /// </summary>
    internal sealed class EffectParser
    {
        internal sealed class SyntaxError : Exception
        {
            /// <summary>
            /// Every error here carries code X3000, unlike the D3DX compiler, whose messages use a
            /// distinct code for each kind of error.
            /// </summary>
            internal SyntaxError(Token at, string message) : base($"memory({at.Line},{at.Col}): error X3000: {message}") { }
        }

        internal struct Token
        {
            public char Kind;  // i identifier, n number, s string, p punctuation, e end
            public string Text;
            public int Line, Col;
        }

        static readonly string[] objectTypes = { "string", "texture", "texture1d", "texture2d", "texture3d", "texturecube",
            "sampler", "sampler1d", "sampler2d", "sampler3d", "samplercube", "pixelshader", "vertexshader" };
        static readonly Regex numericType = new Regex(@"^(bool|int|uint|dword|half|float|double)([1-4])?(?:x([1-4]))?$");

        readonly List<Token> toks = new List<Token>();
        readonly HashSet<string> structs = new HashSet<string>();
        int pos;

        internal readonly List<EffectHandle> Parameters = new List<EffectHandle>(), Techniques = new List<EffectHandle>();
        internal readonly HashSet<string> Functions = new HashSet<string>();

        internal EffectParser(string source)
        {
            Tokenize(source);
            while (Peek.Kind != 'e')
            {
                if (Accept(";")) continue;
                if (Accept("struct"))
                {
                    structs.Add(Ident());
                    Expect("{");
                    Skip("}");
                    Expect(";");
                }
                else if (Accept("technique")) Techniques.Add(Technique());
                else Declaration();
            }
        }

        void Tokenize(string s)
        {
            int i = 0, line = 1, start = 0;
            bool lineStart = true;
            Token At(int from) => new Token { Line = line, Col = from - start + 1 };
            void NewLine() { line++; start = i + 1; }
            while (true)
            {
                for (; i < s.Length && char.IsWhiteSpace(s[i]); i++)
                    if (s[i] == '\n') { NewLine(); lineStart = true; }
                if (i >= s.Length) break;
                char c = s[i];
                char d = i + 1 < s.Length ? s[i + 1] : '\0';
                Token t = At(i);
                int from = i;
                // Preprocessor lines are dropped unread, so #define and #include have no effect,
                // unlike D3DX, which runs the preprocessor before compiling.
                if (c == '/' && d == '/' || c == '#' && lineStart)
                {
                    // A preprocessor line goes on while it ends with a backslash.
                    for (int j; i < s.Length && s[i] != '\n'; i++)
                        if (c == '#' && s[i] == '\\' && (j = s.IndexOf('\n', i)) > i && s.Substring(i + 1, j - i - 1).Trim() == "")
                        {
                            i = j;
                            NewLine();
                        }
                    continue;
                }
                if (c == '/' && d == '*')
                {
                    int end = s.IndexOf("*/", i + 2);
                    if (end < 0) throw new SyntaxError(t, "unterminated comment");
                    for (; i < end + 2; i++)
                        if (s[i] == '\n') NewLine();
                    continue;
                }
                lineStart = false;
                if (char.IsLetter(c) || c == '_')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    t.Kind = 'i';
                }
                else if (char.IsDigit(c) || c == '.' && char.IsDigit(d))
                {
                    if (c == '0' && (d | 0x20) == 'x')
                        for (i += 2; i < s.Length && Uri.IsHexDigit(s[i]); i++) { }
                    else
                    {
                        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                        if (i < s.Length && (s[i] | 0x20) == 'e')
                        {
                            if (++i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                            while (i < s.Length && char.IsDigit(s[i])) i++;
                        }
                    }
                    while (i < s.Length && "fFhHuUlL".IndexOf(s[i]) >= 0) i++;
                    t.Kind = 'n';
                }
                else if (c == '"')
                {
                    StringBuilder b = new StringBuilder();
                    for (i++; i < s.Length && s[i] != '"' && s[i] != '\n'; i++)
                    {
                        char ch = s[i];
                        if (ch == '\\' && i + 1 < s.Length && (ch = s[++i]) == 'n') ch = '\n';
                        b.Append(ch);
                    }
                    if (i >= s.Length || s[i++] != '"') throw new SyntaxError(t, "newline in string constant");
                    t.Kind = 's';
                    t.Text = b.ToString();
                    toks.Add(t);
                    continue;
                }
                else if ("{}()[]<>;:,=+-*/.!&|^%?~".IndexOf(c) >= 0)
                {
                    i++;
                    t.Kind = 'p';
                }
                else throw new SyntaxError(t, $"unexpected character '{c}'");
                t.Text = s.Substring(from, i - from);
                toks.Add(t);
            }
            Token e = At(i);
            e.Kind = 'e';
            e.Text = "";
            toks.Add(e);
        }

        Token Peek => toks[pos];

        bool Is(string text) => Peek.Kind != 's' && Peek.Text == text;

        bool Accept(string text)
        {
            if (!Is(text)) return false;
            pos++;
            return true;
        }

        SyntaxError Unexpected() => new SyntaxError(Peek, Peek.Kind == 'e' ? "unexpected end of file" : $"syntax error: unexpected token '{Peek.Text}'");

        Token Next()
        {
            if (Peek.Kind == 'e') throw Unexpected();
            return toks[pos++];
        }

        void Expect(string text)
        {
            if (!Accept(text)) throw Unexpected();
        }

        string Ident()
        {
            if (Peek.Kind != 'i') throw Unexpected();
            return Next().Text;
        }

        // Skips tokens up to and including `close`, across balanced brackets.
        void Skip(string close)
        {
            while (!Accept(close)) SkipOne();
        }

        void SkipOne()
        {
            if (Peek.Kind == 'p' && ")]}".Contains(Peek.Text)) throw Unexpected();
            string open = Next().Text;
            int k = "([{".IndexOf(open);
            if (k >= 0 && toks[pos - 1].Kind == 'p') Skip(")]}"[k].ToString());
        }

        EffectHandle Technique()
        {
            EffectHandle t = new EffectHandle { Name = Peek.Kind == 'i' ? Ident() : null };
            Annotations(t);
            Expect("{");
            while (!Accept("}"))
            {
                Expect("pass");
                EffectHandle p = new EffectHandle { Name = Peek.Kind == 'i' ? Ident() : null };
                Annotations(p);
                Expect("{");
                while (!Accept("}")) Skip(";");
                t.Passes.Add(p);
            }
            return t;
        }

        void Annotations(EffectHandle owner)
        {
            if (!Accept("<")) return;
            while (!Accept(">"))
            {
                EffectHandle type = Type();
                owner.Annotations.Add(Declarator(type, false));
                Expect(";");
            }
        }

        void Declaration()
        {
            bool isStatic = false;
            for (; ; pos++)
            {
                if (Is("static")) isStatic = true;
                else if (!(Is("uniform") || Is("shared") || Is("extern") || Is("const") || Is("volatile") || Is("inline"))) break;
            }
            EffectHandle type = Type();
            if (pos + 1 < toks.Count && toks[pos + 1].Text == "(")
            {
                Functions.Add(Ident());
                Expect("(");
                Skip(")");
                if (Accept(":")) Ident();
                if (Accept(";")) return;
                Expect("{");
                Skip("}");
                return;
            }
            do
            {
                EffectHandle h = Declarator(type, true);
                if (!isStatic) Parameters.Add(h);
            }
            while (Accept(","));
            Expect(";");
        }

        // Reads a type name into a handle that only carries type, class, rows and columns.
        EffectHandle Type()
        {
            if (Peek.Kind != 'i') throw Unexpected();
            string name = Peek.Text;
            int k = Array.IndexOf(objectTypes, name.ToLowerInvariant());
            Match m = numericType.Match(name == "matrix" ? "float4x4" : name == "vector" ? "float4" : name);
            EffectHandle t = new EffectHandle();
            if (k >= 0)
            {
                t.Type = (ParameterType)(k + (int)ParameterType.String);
                t.Class = ParameterClass.Object;
            }
            else if (m.Success)
            {
                string b = m.Groups[1].Value;
                t.Type = b == "bool" ? ParameterType.Bool : b.EndsWith("int") || b == "dword" ? ParameterType.Int : ParameterType.Float;
                t.Rows = m.Groups[3].Success ? int.Parse(m.Groups[2].Value) : 1;
                t.Columns = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
                // Every matrix type reports MatrixColumns, whatever ShaderFlags were passed,
                // unlike D3DX, which reports MatrixRows when PackMatrixRowMajor is given.
                t.Class = m.Groups[3].Success ? ParameterClass.MatrixColumns
                    : m.Groups[2].Success ? ParameterClass.Vector : ParameterClass.Scalar;
            }
            else if (structs.Contains(name)) t.Class = ParameterClass.Struct;
            else if (name != "void") throw new SyntaxError(Peek, $"unknown type '{name}'");
            pos++;
            return t;
        }

        // name [elements] [: semantic] [<annotations>] [= initializer]
        EffectHandle Declarator(EffectHandle type, bool full)
        {
            EffectHandle h = new EffectHandle { Name = Ident(), Type = type.Type, Class = type.Class, Rows = type.Rows, Columns = type.Columns };
            if (Accept("["))
            {
                h.Elements = (int)Expr();
                Expect("]");
            }
            while (full && Accept(":"))
            {
                string semantic = Ident();
                if (semantic == "register")
                {
                    Expect("(");
                    Skip(")");
                }
                else h.Semantic = semantic;
            }
            if (full) Annotations(h);
            bool numeric = h.Type == ParameterType.Bool || h.Type == ParameterType.Int || h.Type == ParameterType.Float;
            List<float> init = new List<float>();
            if (Accept("="))
            {
                if (h.Type == ParameterType.String)
                {
                    string v = "";
                    do v += Peek.Kind == 's' ? Next().Text : throw Unexpected();
                    while (Peek.Kind == 's');
                    h.Value = v;
                }
                else if (numeric)
                {
                    // An initializer that is not a constant expression (an intrinsic call...) leaves zeros.
                    int mark = pos;
                    try
                    {
                        Item(init);
                    }
                    catch (SyntaxError)
                    {
                        pos = mark;
                        init.Clear();
                        while (!Is(";") && !Is(",") && !Is(">")) SkipOne();
                    }
                }
                else while (!Is(";") && !Is(",") && !Is(">")) SkipOne();  // sampler_state { ... }, compile ps_3_0 f()
            }
            if (numeric)
            {
                float[] a = new float[h.Rows * h.Columns * Math.Max(1, h.Elements)];
                for (int i = 0; i < a.Length && init.Count > 0; i++) a[i] = init.Count == 1 ? init[0] : i < init.Count ? init[i] : 0;
                h.Value = a;
            }
            return h;
        }

        // One initializer item: {list}, type(list) or a scalar expression.
        void Item(List<float> o)
        {
            if (Accept("{"))
            {
                for (; !Accept("}"); Accept(",")) Item(o);
                return;
            }
            if (Peek.Kind == 'i' && toks[pos + 1].Text == "(")
            {
                Type();
                Expect("(");
                for (; !Accept(")"); Accept(",")) Item(o);
                return;
            }
            o.Add(Expr());
        }

        /// <summary>
        /// Only +, -, *, / and parentheses over literals, true and false are evaluated; a name such
        /// as a static constant throws, and the declarator falls back to zeros, so float k = 2 *
        /// PI; gives 0 here, unlike the D3DX compiler, which folds such constant expressions.
        /// </summary>
        float Expr()
        {
            float v = Term();
            while (true)
            {
                if (Accept("+")) v += Term();
                else if (Accept("-")) v -= Term();
                else return v;
            }
        }

        float Term()
        {
            float v = Unary();
            while (true)
            {
                if (Accept("*")) v *= Unary();
                else if (Accept("/")) v /= Unary();
                else return v;
            }
        }

        float Unary()
        {
            if (Accept("-")) return -Unary();
            if (Accept("+")) return Unary();
            if (Accept("true")) return 1;
            if (Accept("false")) return 0;
            if (Accept("("))
            {
                float v = Expr();
                Expect(")");
                return v;
            }
            if (Peek.Kind != 'n') throw Unexpected();
            string s = Next().Text;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.ToInt64(s.Substring(2).TrimEnd('u', 'U', 'l', 'L'), 16);
            if (float.TryParse(s.TrimEnd('f', 'F', 'h', 'H', 'u', 'U', 'l', 'L'), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            throw new SyntaxError(toks[pos - 1], $"invalid number '{s}'");
        }
    }
}
