// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): reader of DataWindow source
// syntax ("release 12.5; datawindow(...) table(column=(...) ...) text(...) column(...) ...") and of the
// statements Modify takes ("name.attr=value", "destroy name", "create keyword(...)").
using System;
using System.Collections.Generic;
using System.Text;

namespace Sybase.DataWindow
{
	/// <summary>One keyword(attr=value ...) item; nested "key=(...)" groups (table columns) are kept in Groups.</summary>
	internal sealed class DwItem
	{
		public DwItem(string keyword) { Keyword = keyword; }
		public string Keyword;
		public readonly Dictionary<string, string> Attr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public readonly List<DwItem> Groups = new List<DwItem>();

		public string Get(string name, string dflt = null)
		{
			string v;
			return Attr.TryGetValue(name, out v) ? v : dflt;
		}
		public string Name => Get("name", string.Empty);
	}

	internal sealed class DwReader
	{
		private readonly string s;
		private int p;

		public DwReader(string text) { s = text ?? string.Empty; }

		public bool End { get { SkipWs(); return p >= s.Length; } }

		public static List<DwItem> ParseSyntax(string text)
		{
			var r = new DwReader(text);
			var list = new List<DwItem>();
			while (!r.End)
			{
				string word = r.ReadWord();
				if (word.Length == 0) { r.p++; continue; }
				if (word.Equals("release", StringComparison.OrdinalIgnoreCase))
				{
					int semi = r.s.IndexOf(';', r.p);
					r.p = semi < 0 ? r.s.Length : semi + 1;
					continue;
				}
				r.SkipWs();
				if (r.p < r.s.Length && r.s[r.p] == '(')
				{
					r.p++;
					list.Add(r.ReadAttrs(word));
				}
			}
			return list;
		}

		public void SkipWs()
		{
			while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
		}

		/// <summary>A name: letters, digits, '_', '.', '#', '$'.</summary>
		public string ReadWord()
		{
			SkipWs();
			int st = p;
			while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_' || s[p] == '.' || s[p] == '#' || s[p] == '$')) p++;
			return s.Substring(st, p - st);
		}

		public bool TryChar(char c)
		{
			SkipWs();
			if (p < s.Length && s[p] == c) { p++; return true; }
			return false;
		}

		/// <summary>Reads attr=value pairs up to the closing ')' of an item already opened.</summary>
		public DwItem ReadAttrs(string keyword)
		{
			var item = new DwItem(keyword);
			while (true)
			{
				SkipWs();
				if (p >= s.Length) throw new FormatException("DataWindow syntax: missing ')' after " + keyword);
				char c = s[p];
				if (c == ')') { p++; return item; }
				if (c == '\'' || c == '"' || c == ',') { if (c == ',') p++; else ReadQuoted(); continue; }
				string name = ReadWord();
				if (name.Length == 0) { p++; continue; }
				if (!TryChar('=')) { item.Attr[name] = string.Empty; continue; }
				SkipWs();
				if (p < s.Length && s[p] == '(')
				{
					int st = ++p;
					SkipGroup();
					string inner = s.Substring(st, p - st - 1);
					if (inner.TrimStart().StartsWith("(")) item.Attr[name] = inner;
					else item.Groups.Add(new DwReader(inner + ")").ReadAttrs(name));
				}
				else item.Attr[name] = ReadValue();
			}
		}

		/// <summary>A quoted value (with ~ escapes) or a bare one up to blank or ')'; "char(20)" keeps its parentheses.</summary>
		public string ReadValue()
		{
			SkipWs();
			if (p < s.Length && (s[p] == '\'' || s[p] == '"')) return ReadQuoted();
			int st = p, depth = 0;
			while (p < s.Length && !char.IsWhiteSpace(s[p]))
			{
				if (s[p] == '(') depth++;
				else if (s[p] == ')') { if (depth == 0) break; depth--; }
				p++;
			}
			return s.Substring(st, p - st);
		}

		public string ReadQuoted()
		{
			char q = s[p++];
			var sb = new StringBuilder();
			while (p < s.Length && s[p] != q)
			{
				char c = s[p++];
				if (c == '~' && p < s.Length)
				{
					char e = s[p++];
					switch (e)
					{
						case 't': sb.Append('\t'); break;
						case 'r': sb.Append('\r'); break;
						case 'n': sb.Append('\n'); break;
						default: sb.Append(e); break;
					}
				}
				else sb.Append(c);
			}
			p++;
			return sb.ToString();
		}

		/// <summary>Moves past the ')' that closes a group already opened, skipping quoted text.</summary>
		private void SkipGroup()
		{
			int depth = 1;
			while (p < s.Length && depth > 0)
			{
				char c = s[p];
				if (c == '\'' || c == '"') { ReadQuoted(); continue; }
				if (c == '(') depth++;
				else if (c == ')') depth--;
				p++;
			}
		}
	}
}
