// Part of the NVelocity stand-in (see Velocity.cs): turns template text into nodes. A '$' or '#' that
// does not start a reference or a directive is plain text, so '#anchor' links and '$' in text pass
// through.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace NVelocity.Runtime
{
	/// <summary>
	/// Scans the text once, moving a single position forward. ParseBlock collects text and
	/// references until a closing keyword, and ParseDirective recurses into it for #if and #foreach
	/// bodies. Expressions are read by recursive descent, from ParseExpression down to
	/// ParsePrimary. Errors come out as FormatException with the template name and line, not as
	/// Velocity's ParseErrorException.
	/// </summary>
	internal class TemplateParser
	{
		private readonly string src;
		private readonly string name;
		private int pos;

		private TemplateParser(string src, string name)
		{
			this.src = src;
			this.name = name;
		}

		public static Node[] Parse(string text, string name)
		{
			TemplateParser parser = new TemplateParser(text, name);
			string end;
			Node[] nodes = parser.ParseBlock(out end);
			if (end != null)
				throw parser.Error("#" + end + " without a matching #if or #foreach");
			return nodes;
		}

		/// <summary>Reads nodes up to the end of the text or an #elseif, #else or #end, whose
		/// keyword is handed back in end (null at the end of the text).</summary>
		private Node[] ParseBlock(out string end)
		{
			ArrayList nodes = new ArrayList();
			StringBuilder text = new StringBuilder();
			end = null;
			while (pos < src.Length)
			{
				char c = src[pos];
				if (c == '$')
				{
					int start = pos;
					bool silent;
					Reference reference = TryReference(out silent);
					if (reference == null)
					{
						text.Append(c);
						pos = start + 1;
						continue;
					}
					Flush(text, nodes);
					nodes.Add(new ReferenceNode(reference, silent, src.Substring(start, pos - start)));
				}
				else if (c == '#' && StartsDirective())
				{
					int start = pos;
					string keyword = ReadDirectiveName();
					if (keyword == "elseif" || keyword == "else" || keyword == "end")
					{
						end = keyword;
						if (keyword != "elseif")
							Gobble(start, text);
						Flush(text, nodes);
						return (Node[])nodes.ToArray(typeof(Node));
					}
					nodes.Add(ParseDirective(keyword, start, text, nodes));
				}
				else
				{
					text.Append(c);
					pos++;
				}
			}
			Flush(text, nodes);
			return (Node[])nodes.ToArray(typeof(Node));
		}

		private Node ParseDirective(string keyword, int start, StringBuilder text, ArrayList nodes)
		{
			Node node;
			string end;
			if (keyword == "if")
			{
				IfNode ifNode = new IfNode();
				Expr condition = ParseArgument();
				Gobble(start, text);
				Flush(text, nodes);
				while (true)
				{
					Node[] body = ParseBlock(out end);
					ifNode.Add(condition, body);
					if (end == "elseif")
					{
						condition = ParseArgument();
						SkipLineEnd();
						continue;
					}
					if (end == "else")
					{
						ifNode.ElseBody = ParseBlock(out end);
					}
					break;
				}
				node = ifNode;
			}
			else if (keyword == "foreach")
			{
				Expect('(');
				string variable = ReadVariable();
				SkipSpace();
				if (!Word("in"))
					throw Error("#foreach needs 'in'");
				Expr list = ParseExpression();
				Expect(')');
				Gobble(start, text);
				Flush(text, nodes);
				node = new ForeachNode(variable, list, ParseBlock(out end));
			}
			else
			{
				if (keyword == "set")
				{
					Expect('(');
					string variable = ReadVariable();
					Expect('=');
					node = new SetNode(variable, ParseExpression());
					Expect(')');
				}
				else
					node = new ParseNode(ParseArgument());
				Gobble(start, text);
				Flush(text, nodes);
				return node;
			}
			if (end != "end")
				throw Error("#" + keyword + " without #end");
			return node;
		}

		/// <summary>A directive alone on its line takes the line's indent and line break with it.</summary>
		private void Gobble(int start, StringBuilder text)
		{
			int lineStart = start;
			while (lineStart > 0 && (src[lineStart - 1] == ' ' || src[lineStart - 1] == '\t'))
				lineStart--;
			if (lineStart > 0 && src[lineStart - 1] != '\n')
				return;
			int after = pos;
			while (after < src.Length && (src[after] == ' ' || src[after] == '\t' || src[after] == '\r'))
				after++;
			if (after < src.Length && src[after] != '\n')
				return;
			text.Length -= Math.Min(text.Length, start - lineStart);
			pos = Math.Min(after + 1, src.Length);
		}

		private void SkipLineEnd()
		{
			int after = pos;
			while (after < src.Length && (src[after] == ' ' || src[after] == '\t' || src[after] == '\r'))
				after++;
			if (after >= src.Length || src[after] == '\n')
				pos = Math.Min(after + 1, src.Length);
		}

		private static void Flush(StringBuilder text, ArrayList nodes)
		{
			if (text.Length > 0)
				nodes.Add(new TextNode(text.ToString()));
			text.Length = 0;
		}

		/// <summary>
		/// Only these directives are known, unlike Velocity, so #macro, #include, ## and #* *#
		/// comments and backslash escapes all come out as plain text.
		/// </summary>
		private static readonly string[] Directives = { "if", "elseif", "else", "end", "foreach", "set", "parse" };

		private bool StartsDirective()
		{
			int save = pos;
			string keyword = ReadDirectiveName();
			bool needsArgument = keyword != "else" && keyword != "end";
			SkipSpace();
			bool found = Array.IndexOf(Directives, keyword) >= 0 && (!needsArgument || Peek(0) == '(');
			pos = save;
			return found;
		}

		/// <summary>Reads "#name" and leaves pos after it.</summary>
		private string ReadDirectiveName()
		{
			pos++;
			return ReadIdentifier();
		}

		private Expr ParseArgument()
		{
			Expect('(');
			Expr expr = ParseExpression();
			Expect(')');
			return expr;
		}

		private string ReadVariable()
		{
			SkipSpace();
			if (Peek(0) != '$')
				throw Error("expected a $variable");
			pos++;
			string variable = ReadIdentifier();
			if (variable == null)
				throw Error("bad variable name");
			return variable;
		}

		/// <summary>Reads $a or $!a with .B members; returns null, pos unspecified, when the text
		/// there is not a reference.</summary>
		private Reference TryReference(out bool silent)
		{
			pos++;
			silent = Peek(0) == '!';
			if (silent)
				pos++;
			string root = ReadIdentifier();
			if (root == null)
				return null;
			Reference reference = new Reference(root);
			// A reference takes only .Name members. Unlike Velocity, a call such as $a.B() is read
			// as the reference $a.B followed by the text ().
			while (Peek(0) == '.' && IsIdentifierStart(Peek(1)))
			{
				pos++;
				reference.AddMember(ReadIdentifier());
			}
			return reference;
		}

		// Expressions: || && (== != < > <= >=) (+ -) (* / %) (! -) and primaries, lowest first.

		private Expr ParseExpression()
		{
			Expr left = ParseAnd();
			while (Operator("||", "or") != null)
				left = new BinaryExpr("||", left, ParseAnd());
			return left;
		}

		private Expr ParseAnd()
		{
			Expr left = ParseComparison();
			while (Operator("&&", "and") != null)
				left = new BinaryExpr("&&", left, ParseComparison());
			return left;
		}

		private Expr ParseComparison()
		{
			Expr left = ParseSum();
			// Only symbol comparisons are read here. Velocity's word forms eq, ne, lt, gt, le and
			// ge end the expression instead, so #if($a eq 1) fails at the expected ')'.
			string op = Operator("==", "!=", "<=", ">=", "<", ">");
			return op == null ? left : new BinaryExpr(op, left, ParseSum());
		}

		private Expr ParseSum()
		{
			Expr left = ParseProduct();
			string op;
			while ((op = Operator("+", "-")) != null)
				left = new BinaryExpr(op, left, ParseProduct());
			return left;
		}

		private Expr ParseProduct()
		{
			Expr left = ParseUnary();
			string op;
			while ((op = Operator("*", "/", "%")) != null)
				left = new BinaryExpr(op, left, ParseUnary());
			return left;
		}

		private Expr ParseUnary()
		{
			SkipSpace();
			if (Peek(0) == '!' && Peek(1) != '=')
			{
				pos++;
				return new UnaryExpr("!", ParseUnary());
			}
			if (Peek(0) == '-' && !char.IsDigit(Peek(1)))
			{
				pos++;
				return new UnaryExpr("-", ParseUnary());
			}
			return ParsePrimary();
		}

		private Expr ParsePrimary()
		{
			SkipSpace();
			char c = Peek(0);
			if (c == '(')
			{
				pos++;
				Expr inner = ParseExpression();
				Expect(')');
				return inner;
			}
			if (c == '$')
			{
				bool silent;
				Reference reference = TryReference(out silent);
				if (reference == null)
					throw Error("bad reference");
				return reference;
			}
			// Quoted strings are kept literally. Velocity fills in references inside double
			// quotes, but here "$a" stays the text $a.
			if (c == '"' || c == '\'')
			{
				int close = src.IndexOf(c, pos + 1);
				if (close < 0)
					throw Error("unclosed string");
				string body = src.Substring(pos + 1, close - pos - 1);
				pos = close + 1;
				return new LiteralExpr(body);
			}
			if (char.IsDigit(c) || c == '-')
			{
				int start = pos++;
				while (char.IsDigit(Peek(0)) || (Peek(0) == '.' && char.IsDigit(Peek(1))))
					pos++;
				string number = src.Substring(start, pos - start);
				if (number.IndexOf('.') >= 0)
					return new LiteralExpr(double.Parse(number, CultureInfo.InvariantCulture));
				return new LiteralExpr(int.Parse(number, CultureInfo.InvariantCulture));
			}
			if (Word("true"))
				return new LiteralExpr(true);
			if (Word("false"))
				return new LiteralExpr(false);
			if (Word("null"))
				return new LiteralExpr(null);
			throw Error("unexpected '" + c + "' in an expression");
		}

		/// <summary>Takes the first of the given operators found at pos (words only as whole
		/// words); null if none.</summary>
		private string Operator(params string[] ops)
		{
			SkipSpace();
			foreach (string op in ops)
			{
				if (char.IsLetter(op[0]))
				{
					if (Word(op))
						return ops[0];
				}
				else if (string.CompareOrdinal(src, pos, op, 0, op.Length) == 0)
				{
					pos += op.Length;
					return op;
				}
			}
			return null;
		}

		private bool Word(string word)
		{
			SkipSpace();
			if (string.CompareOrdinal(src, pos, word, 0, word.Length) != 0 || IsIdentifierChar(Peek(word.Length)))
				return false;
			pos += word.Length;
			return true;
		}

		private void Expect(char c)
		{
			SkipSpace();
			if (Peek(0) != c)
				throw Error("expected '" + c + "'");
			pos++;
		}

		private string ReadIdentifier()
		{
			if (!IsIdentifierStart(Peek(0)))
				return null;
			int start = pos;
			while (IsIdentifierChar(Peek(0)))
				pos++;
			return src.Substring(start, pos - start);
		}

		private void SkipSpace()
		{
			while (pos < src.Length && char.IsWhiteSpace(src[pos]))
				pos++;
		}

		private char Peek(int offset)
		{
			return pos + offset < src.Length ? src[pos + offset] : '\0';
		}

		private static bool IsIdentifierStart(char c)
		{
			return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
		}

		private static bool IsIdentifierChar(char c)
		{
			return IsIdentifierStart(c) || (c >= '0' && c <= '9');
		}

		private Exception Error(string message)
		{
			int line = 1;
			for (int i = 0; i < pos && i < src.Length; i++)
				if (src[i] == '\n')
					line++;
			return new FormatException(name + ", line " + line + ": " + message);
		}
	}
}
