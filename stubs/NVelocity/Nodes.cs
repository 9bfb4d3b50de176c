// Part of the NVelocity stand-in (see Velocity.cs): the parsed pieces of a template and how each is
// rendered against a context.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using NVelocity.App;

namespace NVelocity.Runtime
{
	/// <summary>
	/// Each parsed piece renders itself into the writer and reads and writes one shared
	/// VelocityContext, so #set and #foreach change what later pieces see. Expressions evaluate to
	/// plain objects, and the Values helpers decide truth, equality, ordering and arithmetic.
	/// References read their members by reflection or dictionary lookup and stop at the first null.
	/// </summary>
	internal abstract class Node
	{
		public abstract void Render(VelocityContext context, TextWriter writer);

		public static void RenderAll(Node[] nodes, VelocityContext context, TextWriter writer)
		{
			foreach (Node node in nodes)
				node.Render(context, writer);
		}
	}

	internal class TextNode : Node
	{
		private readonly string text;
		public TextNode(string text) { this.text = text; }
		public override void Render(VelocityContext context, TextWriter writer) { writer.Write(text); }
	}

	/// <summary>$a, $!a, $a.B.C: an unset value prints the reference as written, or
	/// nothing for $!.</summary>
	internal class ReferenceNode : Node
	{
		private readonly Reference reference;
		private readonly bool silent;
		private readonly string source;

		public ReferenceNode(Reference reference, bool silent, string source)
		{
			this.reference = reference;
			this.silent = silent;
			this.source = source;
		}

		public override void Render(VelocityContext context, TextWriter writer)
		{
			object value = reference.Eval(context);
			if (value == null)
				writer.Write(silent ? string.Empty : source);
			else
				writer.Write(Values.ToText(value));
		}
	}

	internal class IfNode : Node
	{
		private readonly ArrayList conditions = new ArrayList();
		private readonly ArrayList bodies = new ArrayList();
		public Node[] ElseBody = new Node[0];

		public void Add(Expr condition, Node[] body)
		{
			conditions.Add(condition);
			bodies.Add(body);
		}

		public override void Render(VelocityContext context, TextWriter writer)
		{
			for (int i = 0; i < conditions.Count; i++)
			{
				if (Values.IsTrue(((Expr)conditions[i]).Eval(context)))
				{
					RenderAll((Node[])bodies[i], context, writer);
					return;
				}
			}
			RenderAll(ElseBody, context, writer);
		}
	}

	internal class ForeachNode : Node
	{
		private readonly string variable;
		private readonly Expr list;
		private readonly Node[] body;

		public ForeachNode(string variable, Expr list, Node[] body)
		{
			this.variable = variable;
			this.list = list;
			this.body = body;
		}

		public override void Render(VelocityContext context, TextWriter writer)
		{
			object items = list.Eval(context);
			if (items is IDictionary)
				items = ((IDictionary)items).Values;
			IEnumerable enumerable = items as IEnumerable;
			if (enumerable == null || items is string)
				return;
			object[] saved = { context.Get(variable), context.Get(RuntimeConstants.COUNTER_NAME) };
			int count = 1;
			foreach (object item in enumerable)
			{
				context.Put(variable, item);
				context.Put(RuntimeConstants.COUNTER_NAME, count++);
				RenderAll(body, context, writer);
			}
			context.Put(variable, saved[0]);
			context.Put(RuntimeConstants.COUNTER_NAME, saved[1]);
		}
	}

	internal class SetNode : Node
	{
		private readonly string variable;
		private readonly Expr value;

		public SetNode(string variable, Expr value)
		{
			this.variable = variable;
			this.value = value;
		}

		public override void Render(VelocityContext context, TextWriter writer)
		{
			context.Put(variable, value.Eval(context));
		}
	}

	/// <summary>#parse("name"): renders another template, found the same way as GetTemplate, in the
	/// same context.</summary>
	internal class ParseNode : Node
	{
		private readonly Expr name;
		public ParseNode(Expr name) { this.name = name; }

		public override void Render(VelocityContext context, TextWriter writer)
		{
			Template template = Velocity.GetTemplate(Values.ToText(name.Eval(context)));
			template.Render(context, writer);
		}
	}

	internal abstract class Expr
	{
		public abstract object Eval(VelocityContext context);
	}

	internal class LiteralExpr : Expr
	{
		private readonly object value;
		public LiteralExpr(object value) { this.value = value; }
		public override object Eval(VelocityContext context) { return value; }
	}

	internal class UnaryExpr : Expr
	{
		private readonly string op;
		private readonly Expr operand;

		public UnaryExpr(string op, Expr operand)
		{
			this.op = op;
			this.operand = operand;
		}

		public override object Eval(VelocityContext context)
		{
			object value = operand.Eval(context);
			if (op == "!")
				return !Values.IsTrue(value);
			return Values.Arithmetic("-", 0, value);
		}
	}

	internal class BinaryExpr : Expr
	{
		private readonly string op;
		private readonly Expr left;
		private readonly Expr right;

		public BinaryExpr(string op, Expr left, Expr right)
		{
			this.op = op;
			this.left = left;
			this.right = right;
		}

		public override object Eval(VelocityContext context)
		{
			object l = left.Eval(context);
			switch (op)
			{
				case "&&": return Values.IsTrue(l) && Values.IsTrue(right.Eval(context));
				case "||": return Values.IsTrue(l) || Values.IsTrue(right.Eval(context));
			}
			object r = right.Eval(context);
			switch (op)
			{
				case "==": return Values.AreEqual(l, r);
				case "!=": return !Values.AreEqual(l, r);
				case "<": return Values.Compare(l, r) < 0;
				case ">": return Values.Compare(l, r) > 0;
				case "<=": return Values.Compare(l, r) <= 0;
				case ">=": return Values.Compare(l, r) >= 0;
			}
			return Values.Arithmetic(op, l, r);
		}
	}

	/// <summary>A reference as an expression: $a.B.C.</summary>
	internal class Reference : Expr
	{
		private readonly string root;
		private readonly ArrayList members = new ArrayList();

		public Reference(string root) { this.root = root; }

		public void AddMember(string name)
		{
			members.Add(name);
		}

		public override object Eval(VelocityContext context)
		{
			object value = context.Get(root);
			foreach (string member in members)
			{
				if (value == null)
					return null;
				value = Values.GetMember(value, member);
			}
			return value;
		}
	}

	/// <summary>Velocity's rules for truth, equality, arithmetic and reading members of objects.</summary>
	internal static class Values
	{
		private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;

		public static bool IsTrue(object value)
		{
			return value is bool ? (bool)value : value != null;
		}

		public static string ToText(object value)
		{
			if (value is bool)
				return (bool)value ? "true" : "false";
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static bool IsNumber(object value)
		{
			return value is int || value is long || value is short || value is byte || value is uint
				|| value is ulong || value is ushort || value is sbyte || value is double || value is float
				|| value is decimal;
		}

		private static bool IsWhole(object value)
		{
			return IsNumber(value) && !(value is double || value is float || value is decimal);
		}

		public static bool AreEqual(object left, object right)
		{
			if (left == null || right == null)
				return left == right;
			if (IsNumber(left) && IsNumber(right))
				return Convert.ToDecimal(left) == Convert.ToDecimal(right);
			if (left.GetType() == right.GetType())
				return left.Equals(right);
			return ToText(left) == ToText(right);
		}

		public static int Compare(object left, object right)
		{
			if (IsNumber(left) && IsNumber(right))
				return Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));
			if (left is IComparable && right != null && left.GetType() == right.GetType())
				return ((IComparable)left).CompareTo(right);
			throw new InvalidOperationException("Cannot compare " + left + " and " + right);
		}

		/// <summary>+ - * / % on numbers; whole numbers stay whole. Anything else gives null.</summary>
		public static object Arithmetic(string op, object left, object right)
		{
			if (!IsNumber(left) || !IsNumber(right))
				return null;
			if (IsWhole(left) && IsWhole(right))
			{
				long l = Convert.ToInt64(left), r = Convert.ToInt64(right);
				switch (op)
				{
					case "+": return l + r;
					case "-": return l - r;
					case "*": return l * r;
					case "/": return r == 0 ? (object)null : l / r;
					default: return r == 0 ? (object)null : l % r;
				}
			}
			double dl = Convert.ToDouble(left), dr = Convert.ToDouble(right);
			switch (op)
			{
				case "+": return dl + dr;
				case "-": return dl - dr;
				case "*": return dl * dr;
				case "/": return dl / dr;
				default: return dl % dr;
			}
		}

		/// <summary>$a.B: a property or field named B (any case), else the dictionary entry B.</summary>
		public static object GetMember(object target, string name)
		{
			Type type = target.GetType();
			PropertyInfo property = type.GetProperty(name, Members);
			if (property == null)
			{
				foreach (PropertyInfo candidate in type.GetProperties(Members))
				{
					if (candidate.GetIndexParameters().Length == 0 && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
						property = candidate;
				}
			}
			if (property != null && property.GetIndexParameters().Length == 0)
				return property.GetValue(target, null);
			FieldInfo field = type.GetField(name, Members | BindingFlags.IgnoreCase);
			if (field != null)
				return field.GetValue(target);
			IDictionary dictionary = target as IDictionary;
			return dictionary == null ? null : dictionary[name];
		}
	}
}
