// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): the DataWindow expression
// language as far as the callers use it (Find/Filter/Sort/evaluate): literals, column and compute names,
// = <> < > <= >= + - * /, and/or/not, like, and the functions isnull, isRowNew, isRowModified,
// isSelected, if, date, datetime, getrow, currentRow, mod, rgb, today, string, number, integer, len,
// trim, upper, lower, LookupDisplay and the aggregates max/min/sum/count/avg(... for all).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Sybase.DataWindow
{
	internal sealed class EvalCtx
	{
		public DwModel M;
		public DwRow Row;
		public int RowNo;
	}

	internal delegate object DwFunc(EvalCtx c);

	internal sealed class DwExpression
	{
		private readonly DwModel m;
		private readonly List<string> tok = new List<string>();
		private int i;

		private DwExpression(DwModel model, string text)
		{
			m = model;
			Tokenize(text ?? string.Empty);
		}

		public static DwFunc Compile(DwModel model, string text)
		{
			var x = new DwExpression(model, text);
			DwFunc f = x.Or();
			if (x.i < x.tok.Count) throw new FormatException("Expression is not valid: " + text);
			return f;
		}

		// ---- tokens ---------------------------------------------------------------------------------
		private void Tokenize(string s)
		{
			int p = 0;
			while (p < s.Length)
			{
				char c = s[p];
				if (char.IsWhiteSpace(c)) { p++; continue; }
				int st = p;
				if (c == '\'' || c == '"')
				{
					var sb = new StringBuilder("'");
					p++;
					while (p < s.Length && s[p] != c)
					{
						// Here a tilde only makes the next character literal, so ~n and ~t give
						// the letters n and t, whereas the DataWindow expression language reads
						// them as a newline and a tab.
						if (s[p] == '~' && p + 1 < s.Length) p++;
						sb.Append(s[p++]);
					}
					if (p >= s.Length) throw new FormatException("Unterminated string in expression: " + s);
					p++;
					tok.Add(sb.ToString());
					continue;
				}
				if (char.IsDigit(c) || (c == '.' && p + 1 < s.Length && char.IsDigit(s[p + 1])))
				{
					while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.')) p++;
					tok.Add(s.Substring(st, p - st));
					continue;
				}
				if (char.IsLetter(c) || c == '_' || c == '#')
				{
					while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_' || s[p] == '#' || s[p] == '$')) p++;
					tok.Add(s.Substring(st, p - st));
					continue;
				}
				if ((c == '<' || c == '>' || c == '!') && p + 1 < s.Length && (s[p + 1] == '=' || (c == '<' && s[p + 1] == '>')))
				{
					tok.Add(s.Substring(p, 2));
					p += 2;
					continue;
				}
				if ("()=<>+-*/,".IndexOf(c) < 0) throw new FormatException("Unexpected '" + c + "' in expression: " + s);
				tok.Add(c.ToString());
				p++;
			}
		}

		private string Peek => i < tok.Count ? tok[i] : null;
		private bool IsWord(string w) => Peek != null && Peek.Equals(w, StringComparison.OrdinalIgnoreCase);
		private bool Accept(string w)
		{
			if (IsWord(w)) { i++; return true; }
			return false;
		}
		private void Expect(string w)
		{
			if (!Accept(w)) throw new FormatException("Expected '" + w + "' in expression near '" + (Peek ?? "end") + "'");
		}

		// ---- grammar --------------------------------------------------------------------------------
		private DwFunc Or()
		{
			DwFunc a = And();
			while (Accept("or"))
			{
				DwFunc l = a, r = And();
				a = c =>
				{
					object x = l(c);
					if (Truth(x) == true) return true;
					object y = r(c);
					if (Truth(y) == true) return true;
					return (x == null || y == null) ? null : (object)false;
				};
			}
			return a;
		}

		private DwFunc And()
		{
			DwFunc a = Not();
			while (Accept("and"))
			{
				DwFunc l = a, r = Not();
				a = c =>
				{
					object x = l(c);
					if (Truth(x) == false) return false;
					object y = r(c);
					if (Truth(y) == false) return false;
					return (x == null || y == null) ? null : (object)true;
				};
			}
			return a;
		}

		private DwFunc Not()
		{
			if (Accept("not"))
			{
				DwFunc a = Not();
				return c => { bool? t = Truth(a(c)); return t == null ? null : (object)!t.Value; };
			}
			return Compare();
		}

		private DwFunc Compare()
		{
			DwFunc a = Add();
			string op = Peek;
			if (op == "=" || op == "<>" || op == "!=" || op == "<" || op == ">" || op == "<=" || op == ">=")
			{
				i++;
				DwFunc b = Add();
				return c =>
				{
					int? r = Cmp(a(c), b(c));
					if (r == null) return null;
					switch (op)
					{
						case "=": return r == 0;
						case "<": return r < 0;
						case ">": return r > 0;
						case "<=": return r <= 0;
						case ">=": return r >= 0;
						default: return r != 0;
					}
				};
			}
			if (Accept("like"))
			{
				DwFunc b = Add();
				return c =>
				{
					object x = a(c), y = b(c);
					if (x == null || y == null) return null;
					string pat = "^" + Regex.Escape(Str(y)).Replace("%", ".*").Replace("_", ".") + "$";
					return Regex.IsMatch(Str(x), pat, RegexOptions.Singleline);
				};
			}
			return a;
		}

		private DwFunc Add()
		{
			DwFunc a = Mul();
			while (Peek == "+" || Peek == "-")
			{
				string op = tok[i++];
				DwFunc l = a, r = Mul();
				a = c =>
				{
					object x = l(c), y = r(c);
					if (x == null || y == null) return null;
					if (op == "+" && (x is string || y is string)) return Str(x) + Str(y);
					if (x is DateTime && op == "+") return ((DateTime)x).AddDays((double)Num(y));
					return op == "+" ? Num(x) + Num(y) : Num(x) - Num(y);
				};
			}
			return a;
		}

		private DwFunc Mul()
		{
			DwFunc a = Unary();
			while (Peek == "*" || Peek == "/")
			{
				string op = tok[i++];
				DwFunc l = a, r = Unary();
				a = c =>
				{
					object x = l(c), y = r(c);
					if (x == null || y == null) return null;
					return op == "*" ? Num(x) * Num(y) : Num(x) / Num(y);
				};
			}
			return a;
		}

		private DwFunc Unary()
		{
			if (Accept("-")) { DwFunc a = Unary(); return c => { object x = a(c); return x == null ? null : (object)(-Num(x)); }; }
			return Primary();
		}

		private DwFunc Primary()
		{
			string t = Peek ?? throw new FormatException("Expression ends too early");
			i++;
			if (t == "(") { DwFunc e = Or(); Expect(")"); return e; }
			if (t[0] == '\'') { string v = t.Substring(1); return c => v; }
			if (char.IsDigit(t[0]) || t[0] == '.') { decimal d = decimal.Parse(t, CultureInfo.InvariantCulture); return c => d; }
			if (Peek == "(") { i++; return Function(t.ToLowerInvariant()); }
			if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) return c => true;
			if (t.Equals("false", StringComparison.OrdinalIgnoreCase)) return c => false;
			return m.CompileName(t);
		}

		private DwFunc Function(string name)
		{
			var args = new List<DwFunc>();
			string firstName = Peek;
			if (!Accept(")"))
			{
				do
				{
					args.Add(Or());
					// Everything from "for" up to the next comma or closing parenthesis is
					// skipped, for any function. So "for group 1" or "for page" still aggregates
					// over every primary row, as "for all" does, whereas the DataWindow runtime
					// limits the aggregate to that range.
					if (Accept("for")) { while (Peek != null && Peek != ")" && Peek != ",") i++; }
				} while (Accept(","));
				Expect(")");
			}
			switch (name)
			{
				case "isnull": return c => args[0](c) == null;
				case "isrownew": return c => c.Row != null && c.Row.IsNew;
				case "isrowmodified": return c => c.Row != null && c.Row.Modified;
				case "isselected": return c => c.Row != null && c.Row.Selected;
				case "getrow": return c => (decimal)c.RowNo;
				case "currentrow": return c => (decimal)c.M.CurrentRow;
				case "today": return c => DateTime.Today;
				case "if": return c => Truth(args[0](c)) == true ? args[1](c) : args[2](c);
				case "date": return c => { object x = args[0](c); return x == null ? null : (object)ToDate(x).Date; };
				// Only the first argument is read. A time passed as second argument, as the
				// DataWindow DateTime(date, time) form allows, is ignored here.
				case "datetime": return c => { object x = args[0](c); return x == null ? null : (object)ToDate(x); };
				case "mod": return c => { object x = args[0](c), y = args[1](c); return x == null || y == null ? null : (object)(Num(x) % Num(y)); };
				case "rgb": return c => Num(args[0](c)) + 256 * Num(args[1](c)) + 65536 * Num(args[2](c));
				// A format passed as second argument, as in the DataWindow String(value, format),
				// is ignored; the value is always printed through Str.
				case "string": return c => { object x = args[0](c); return x == null ? null : Str(x); };
				case "number": return c => { object x = args[0](c); return x == null ? null : (object)Num(x); };
				case "integer": return c => { object x = args[0](c); return x == null ? null : (object)decimal.Truncate(Num(x)); };
				case "len": return c => { object x = args[0](c); return x == null ? null : (object)(decimal)Str(x).Length; };
				case "trim": return c => { object x = args[0](c); return x == null ? null : Str(x).Trim(); };
				case "upper": return c => { object x = args[0](c); return x == null ? null : Str(x).ToUpperInvariant(); };
				case "lower": return c => { object x = args[0](c); return x == null ? null : Str(x).ToLowerInvariant(); };
				case "lookupdisplay":
					return c => c.M.LookupDisplay(firstName, args[0](c));
				case "max":
				case "min":
				case "sum":
				case "count":
				case "avg":
					DwFunc arg = args[0];
					return c => Aggregate(name, arg, c.M);
			}
			throw new FormatException("Unknown function " + name + "()");
		}

		private static object Aggregate(string name, DwFunc arg, DwModel m)
		{
			object best = null;
			decimal sum = 0, count = 0;
			for (int r = 0; r < m.Primary.Count; r++)
			{
				object v = arg(new EvalCtx { M = m, Row = m.Primary[r], RowNo = r + 1 });
				if (v == null) continue;
				count++;
				if (name == "sum" || name == "avg") sum += Num(v);
				else if (best == null || (name == "max" ? Cmp(v, best) > 0 : Cmp(v, best) < 0)) best = v;
			}
			switch (name)
			{
				case "sum": return sum;
				case "count": return count;
				case "avg": return count == 0 ? null : (object)(sum / count);
				default: return best;
			}
		}

		// ---- values ---------------------------------------------------------------------------------
		public static bool? Truth(object v)
		{
			if (v == null) return null;
			if (v is bool) return (bool)v;
			if (v is decimal) return (decimal)v != 0;
			string s = Str(v);
			return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
		}

		public static decimal Num(object v)
		{
			if (v is decimal) return (decimal)v;
			if (v is bool) return (bool)v ? 1 : 0;
			if (v is double) return (decimal)(double)v;
			string s = Str(v).Trim();
			return s.Length == 0 ? 0 : decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public static DateTime ToDate(object v)
		{
			if (v is DateTime) return (DateTime)v;
			return DateTime.Parse(Str(v), CultureInfo.InvariantCulture);
		}

		public static string Str(object v)
		{
			if (v == null) return string.Empty;
			if (v is decimal) return ((decimal)v).ToString("G29", CultureInfo.InvariantCulture);
			if (v is DateTime) { var d = (DateTime)v; return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
			if (v is bool) return (bool)v ? "true" : "false";
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		/// <summary>Compares two values of the DataWindow's kinds; null when either is null.</summary>
		public static int? Cmp(object x, object y)
		{
			if (x == null || y == null) return null;
			decimal dx, dy;
			if (x is decimal || y is decimal || x is bool || y is bool)
			{
				if (TryNum(x, out dx) && TryNum(y, out dy)) return dx.CompareTo(dy);
			}
			else if (x is DateTime || y is DateTime)
			{
				DateTime tx, ty;
				if (TryDate(x, out tx) && TryDate(y, out ty)) return tx.CompareTo(ty);
			}
			return string.CompareOrdinal(Str(x), Str(y));
		}

		private static bool TryNum(object v, out decimal d)
		{
			if (v is decimal) { d = (decimal)v; return true; }
			if (v is bool) { d = (bool)v ? 1 : 0; return true; }
			return decimal.TryParse(Str(v), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
		}

		private static bool TryDate(object v, out DateTime d)
		{
			if (v is DateTime) { d = (DateTime)v; return true; }
			return DateTime.TryParse(Str(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
		}
	}
}
