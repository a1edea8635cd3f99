// Stand-in for the Sybase DataWindow .NET runtime (Sybase.DataWindow.dll): the headless DataWindow that
// DataStore, DataWindowChild and DataWindowControl share. Columns come from the table(column=(...)) part of
// the syntax; rows live in the Primary, Filter and Delete buffers with their original values and status;
// Describe/Modify read and set the syntax attributes. Child DataWindows and DataWindowObject are read from
// exported DataWindow source files (<name>.srd) in the folders named by LibraryList; PBL/PBD libraries
// cannot be read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Sybase.DataWindow
{
	internal sealed class DwColumn
	{
		public string Name;
		public string Type;
		public char Kind; // 'S' text, 'N' number, 'D' date/time
		public DwItem Def;
	}

	internal sealed class DwRow
	{
		public object[] Cur, Orig;
		public bool IsNew, Modified, Selected;

		public RowStatus Status => IsNew ? (Modified ? RowStatus.NewModified : RowStatus.New) : (Modified ? RowStatus.DataModified : RowStatus.NotModified);
	}

	internal sealed class DwModel
	{
		private static readonly string[] BandNames = { "header", "detail", "summary", "footer" };

		public DwItem Dw = new DwItem("datawindow");
		public DwItem Table = new DwItem("table");
		public readonly Dictionary<string, DwItem> Bands = new Dictionary<string, DwItem>(StringComparer.OrdinalIgnoreCase);
		public readonly List<DwColumn> Columns = new List<DwColumn>();
		public readonly List<DwItem> Objects = new List<DwItem>();
		public readonly List<DwRow> Primary = new List<DwRow>(), Filtered = new List<DwRow>(), Deleted = new List<DwRow>();
		private readonly Dictionary<string, DwModel> children = new Dictionary<string, DwModel>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, DwFunc> computes = new Dictionary<string, DwFunc>(StringComparer.OrdinalIgnoreCase);
		public string SortSpec = string.Empty, FilterSpec = string.Empty, LibraryList = string.Empty;
		public int CurrentRow, HScroll;
		public string CurrentColumn = string.Empty;

		// ---- syntax ---------------------------------------------------------------------------------
		public void Create(string syntax)
		{
			Dw = new DwItem("datawindow");
			Table = new DwItem("table");
			Bands.Clear(); Columns.Clear(); Objects.Clear(); children.Clear(); computes.Clear();
			Primary.Clear(); Filtered.Clear(); Deleted.Clear();
			SortSpec = FilterSpec = CurrentColumn = string.Empty;
			CurrentRow = HScroll = 0;
			foreach (DwItem it in DwReader.ParseSyntax(syntax))
			{
				string k = it.Keyword.ToLowerInvariant();
				if (k == "datawindow") Dw = it;
				else if (k == "table") Table = it;
				else if (Array.IndexOf(BandNames, k) >= 0) Bands[k] = it;
				else if (it.Name.Length > 0) Objects.Add(it);
			}
			foreach (DwItem g in Table.Groups.Where(x => x.Keyword.Equals("column", StringComparison.OrdinalIgnoreCase)))
			{
				string type = g.Get("type", "char(255)").ToLowerInvariant();
				Columns.Add(new DwColumn { Name = g.Get("name", g.Get("dbname", "#" + (Columns.Count + 1))), Type = type, Kind = KindOf(type), Def = g });
			}
			SortSpec = Table.Get("sort", string.Empty);
			FilterSpec = Table.Get("filter", string.Empty);
		}

		public static char KindOf(string type)
		{
			string t = type.ToLowerInvariant();
			int p = t.IndexOf('(');
			if (p > 0) t = t.Substring(0, p);
			switch (t)
			{
				case "date": case "datetime": case "time": case "timestamp": return 'D';
				case "long": case "ulong": case "int": case "integer": case "number": case "real": case "decimal":
				case "double": case "money": case "numeric": case "short": case "shortint": case "bit": return 'N';
				default: return 'S';
			}
		}

		/// <summary>Source text of a DataWindow object exported as name.srd in a LibraryList folder; null when none.</summary>
		public string LoadFromLibrary(string name)
		{
			foreach (string entry in (LibraryList ?? string.Empty).Split(';', ','))
			{
				string e = entry.Trim().Replace('\\', '/');
				if (e.Length == 0) continue;
				string dir = Directory.Exists(e) ? e : Path.GetDirectoryName(e);
				if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
				string file = Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileName(f).Equals(name + ".srd", StringComparison.OrdinalIgnoreCase));
				if (file == null) continue;
				return string.Join("\n", File.ReadAllLines(file).Where(l => !l.StartsWith("$PBExport")));
			}
			return null;
		}

		public int ColumnIndex(string name)
		{
			name = (name ?? string.Empty).Trim();
			if (name.StartsWith("#")) { int n; return int.TryParse(name.Substring(1), out n) && n >= 1 && n <= Columns.Count ? n - 1 : -1; }
			return Columns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		private int Col(string name)
		{
			int i = ColumnIndex(name);
			if (i < 0) throw new ArgumentException("Invalid DataWindow column name: " + name);
			return i;
		}

		public DwItem FindObject(string name)
		{
			if (name.StartsWith("#"))
			{
				int i = ColumnIndex(name);
				if (i < 0) return null;
				name = Columns[i].Name;
			}
			return Objects.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>A name in an expression: a table column or a compute object.</summary>
		public DwFunc CompileName(string name)
		{
			int ci = ColumnIndex(name);
			if (ci >= 0) return c => c.Row?.Cur[ci];
			DwItem o = FindObject(name);
			if (o != null && o.Keyword.Equals("compute", StringComparison.OrdinalIgnoreCase))
			{
				return c =>
				{
					DwFunc f;
					if (!computes.TryGetValue(name, out f)) computes[name] = f = DwExpression.Compile(this, o.Get("expression", string.Empty));
					return f(c);
				};
			}
			throw new FormatException("Unknown column or object '" + name + "' in expression");
		}

		// ---- Describe / Modify ----------------------------------------------------------------------
		public string Describe(string property)
		{
			string p = (property ?? string.Empty).Trim();
			if (p.StartsWith("evaluate", StringComparison.OrdinalIgnoreCase)) return Evaluate(p);
			int dot = p.IndexOf('.');
			if (dot <= 0) return "!";
			string obj = p.Substring(0, dot), attr = p.Substring(dot + 1);
			if (obj.Equals("datawindow", StringComparison.OrdinalIgnoreCase)) return DescribeDw(attr);
			DwItem o = FindObject(obj);
			int ci = -1;
			if (o == null) ci = ColumnIndex(obj); // a table column that is not drawn
			else if (o.Keyword.Equals("column", StringComparison.OrdinalIgnoreCase))
			{
				ci = ColumnIndex("#" + o.Get("id", "0"));
				if (ci < 0) ci = ColumnIndex(o.Name);
			}
			if (o == null && ci < 0) return "!";
			string low = attr.ToLowerInvariant();
			if (low == "type") return o == null ? "column" : o.Keyword.ToLowerInvariant();
			if (low == "name") return o == null ? Columns[ci].Name : o.Name;
			if (ci >= 0)
			{
				DwColumn c = Columns[ci];
				switch (low)
				{
					case "coltype": return c.Type;
					case "id": return (ci + 1).ToString();
					case "key": case "update": case "identity": return c.Def.Get(low, "no");
					case "dbname": case "initial": case "values": case "validation": return Quote(c.Def.Get(low, "?"));
				}
				if (o == null) return low == "band" ? "detail" : low == "visible" ? "0" : "?";
			}
			string v = o.Get(attr);
			if (v != null) return Quote(v);
			switch (low)
			{
				case "band": return "detail";
				case "visible": return "1";
				case "x": case "y": case "width": case "height": case "tabsequence": case "protect": case "alignment": case "border": return "0";
				case "format": return o.Keyword.Equals("text", StringComparison.OrdinalIgnoreCase) ? "?" : "[general]";
				case "text": case "expression": return o.Keyword.Equals("text", StringComparison.OrdinalIgnoreCase) || o.Keyword.Equals("compute", StringComparison.OrdinalIgnoreCase) ? string.Empty : "?";
			}
			return "?";
		}

		private static string Quote(string v) => v.IndexOf('\t') >= 0 ? "\"" + v + "\"" : v;

		private string DescribeDw(string attr)
		{
			string low = attr.ToLowerInvariant();
			switch (low)
			{
				case "objects": return string.Join("\t", Objects.Select(o => o.Name));
				case "table.updatetable": return Table.Get("update", "?");
				case "table.select": return Table.Get("retrieve", "?");
				case "table.procedure": return Table.Get("procedure", "?");
				case "table.sort": return SortSpec.Length == 0 ? "?" : SortSpec;
				case "table.filter": return FilterSpec.Length == 0 ? "?" : FilterSpec;
				case "column.count": return Columns.Count.ToString();
				case "readonly": return Dw.Get("readonly", "no");
				case "processing": return Dw.Get("processing", "0");
				case "units": return Dw.Get("units", "0");
				case "horizontalscrollposition": return HScroll.ToString();
				case "bands": return string.Join("\t", BandNames);
				case "selected": return string.Join("/", Primary.Select((r, i) => r.Selected ? (i + 1).ToString() : null).Where(s => s != null));
				case "selected.data":
					return string.Join("\r\n", Primary.Where(r => r.Selected).Select(r => string.Join("\t", r.Cur.Select(v => DwExpression.Str(v)))));
			}
			int dot = low.IndexOf('.');
			DwItem band;
			if (dot > 0 && Bands.TryGetValue(low.Substring(0, dot), out band)) return Quote(band.Get(attr.Substring(dot + 1), low.EndsWith(".height") ? "0" : "?"));
			return Quote(Dw.Get(attr, "?"));
		}

		/// <summary>evaluate('expression', row): the value as text; "!" when the expression is not valid.</summary>
		private string Evaluate(string p)
		{
			try
			{
				int open = p.IndexOf('(') + 1;
				while (char.IsWhiteSpace(p[open])) open++;
				char q = p[open];
				int close = p.LastIndexOf(q);
				string expr = p.Substring(open + 1, close - open - 1);
				string rest = new string(p.Substring(close + 1).Where(char.IsDigit).ToArray());
				int row = rest.Length == 0 ? 0 : int.Parse(rest);
				DwFunc f = DwExpression.Compile(this, expr);
				object v = f(new EvalCtx { M = this, Row = row >= 1 && row <= Primary.Count ? Primary[row - 1] : null, RowNo = row });
				return DwExpression.Str(v);
			}
			catch (Exception)
			{
				return "!";
			}
		}

		/// <summary>Runs Modify statements: "obj.attr=value", "destroy obj", "create keyword(...)". Returns "" when all
		/// succeed, else the error of the first failing one (the statements before it stay applied).</summary>
		public string Modify(string text)
		{
			try
			{
				ModifyStatements(text);
				return string.Empty;
			}
			catch (Exception e) when (e is ArgumentException || e is FormatException)
			{
				return e.Message;
			}
		}

		private void ModifyStatements(string text)
		{
			var r = new DwReader(text);
			while (!r.End)
			{
				string w = r.ReadWord();
				if (w.Length == 0) throw new ArgumentException("Modify: incorrect syntax in \"" + text + "\"");
				if (w.Equals("destroy", StringComparison.OrdinalIgnoreCase))
				{
					string name = r.ReadWord();
					if (name.Equals("column", StringComparison.OrdinalIgnoreCase)) name = r.ReadWord();
					DwItem o = FindObject(name);
					if (o == null) throw new ArgumentException("Modify: unknown object " + name);
					Objects.Remove(o);
				}
				else if (w.Equals("create", StringComparison.OrdinalIgnoreCase))
				{
					string kw = r.ReadWord();
					if (!r.TryChar('(')) throw new ArgumentException("Modify: '(' expected after create " + kw);
					DwItem o = r.ReadAttrs(kw);
					if (o.Name.Length == 0 || FindObject(o.Name) != null) throw new ArgumentException("Modify: object name missing or already used: " + o.Name);
					Objects.Add(o);
				}
				else
				{
					if (!r.TryChar('=')) throw new ArgumentException("Modify: '=' expected after " + w);
					SetAttr(w, r.ReadValue());
				}
			}
		}

		private void SetAttr(string path, string value)
		{
			int dot = path.IndexOf('.');
			if (dot <= 0) throw new ArgumentException("Modify: unknown attribute " + path);
			string obj = path.Substring(0, dot), attr = path.Substring(dot + 1), low = attr.ToLowerInvariant();
			if (obj.Equals("datawindow", StringComparison.OrdinalIgnoreCase))
			{
				int bd = low.IndexOf('.');
				DwItem band;
				if (low == "table.sort") SortSpec = value;
				else if (low == "table.filter") FilterSpec = value;
				else if (low == "table.select") Table.Attr["retrieve"] = value;
				else if (low == "table.updatetable") Table.Attr["update"] = value;
				else if (low == "horizontalscrollposition") int.TryParse(value, out HScroll);
				else if (bd > 0 && Bands.TryGetValue(low.Substring(0, bd), out band)) band.Attr[attr.Substring(bd + 1)] = value;
				else Dw.Attr[attr] = value;
				return;
			}
			DwItem o = FindObject(obj);
			if (o == null) throw new ArgumentException("Modify: unknown object " + obj);
			o.Attr[attr] = value;
			if (low == "expression") computes.Remove(o.Name);
		}

		// ---- rows -----------------------------------------------------------------------------------
		public List<DwRow> Buffer(DataBuffer b) => b == DataBuffer.Primary ? Primary : b == DataBuffer.Filter ? Filtered : Deleted;

		public DwRow RowAt(int row, DataBuffer b)
		{
			List<DwRow> list = Buffer(b);
			if (row < 1 || row > list.Count) throw new ArgumentOutOfRangeException(nameof(row), "Row " + row + " is not in the " + b + " buffer (" + list.Count + " rows)");
			return list[row - 1];
		}

		public object Value(int row, string col, DataBuffer b, bool original)
		{
			DwRow r = RowAt(row, b);
			int ci = Col(col);
			return original ? r.Orig[ci] : r.Cur[ci];
		}

		public bool IsNull(int row, string col, DataBuffer b, bool original) => Value(row, col, b, original) == null;

		public string GetString(int row, string col, DataBuffer b, bool original)
		{
			object v = Value(row, col, b, original);
			return v == null ? null : v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : DwExpression.Str(v);
		}

		public decimal GetDecimal(int row, string col, DataBuffer b, bool original)
		{
			object v = Value(row, col, b, original);
			return v == null ? 0m : DwExpression.Num(v);
		}

		public DateTime GetDateTime(int row, string col, DataBuffer b, bool original)
		{
			object v = Value(row, col, b, original);
			return v == null ? DateTime.MinValue : DwExpression.ToDate(v);
		}

		public void SetValue(int row, string col, object v)
		{
			DwRow r = RowAt(row, DataBuffer.Primary);
			int ci = Col(col);
			r.Cur[ci] = ToKind(Columns[ci].Kind, v);
			r.Modified = true;
		}

		public static object ToKind(char kind, object v)
		{
			if (v == null) return null;
			string s = v as string;
			switch (kind)
			{
				case 'N': return s != null && s.Trim().Length == 0 ? null : (object)DwExpression.Num(v);
				case 'D': return s != null && s.Trim().Length == 0 ? null : (object)DwExpression.ToDate(v);
				default: return v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : DwExpression.Str(v);
			}
		}

		private DwRow NewRow()
		{
			var r = new DwRow { Cur = new object[Columns.Count], IsNew = true };
			for (int i = 0; i < Columns.Count; i++)
			{
				string init = Columns[i].Def.Get("initial");
				if (init == null) continue;
				try { r.Cur[i] = init.Equals("today", StringComparison.OrdinalIgnoreCase) ? DateTime.Today : ToKind(Columns[i].Kind, init); }
				catch (FormatException) { }
			}
			r.Orig = (object[])r.Cur.Clone();
			return r;
		}

		/// <summary>Inserts a new row before row (0 appends) and returns its number.</summary>
		public int InsertRow(int before)
		{
			if (before < 0 || before > Primary.Count) throw new ArgumentOutOfRangeException(nameof(before), "InsertRow: row " + before + " does not exist");
			int at = before == 0 ? Primary.Count : before - 1;
			Primary.Insert(at, NewRow());
			if (CurrentRow == 0) CurrentRow = 1;
			return at + 1;
		}

		/// <summary>Moves a row (0 = the current one) from the primary to the delete buffer.</summary>
		public bool DeleteRow(int row)
		{
			if (row == 0) row = CurrentRow;
			if (row < 1 || row > Primary.Count) return false;
			DwRow r = Primary[row - 1];
			Primary.RemoveAt(row - 1);
			r.Selected = false;
			Deleted.Add(r);
			if (CurrentRow > Primary.Count) CurrentRow = Primary.Count;
			return true;
		}

		public void Reset()
		{
			Primary.Clear(); Filtered.Clear(); Deleted.Clear();
			CurrentRow = 0;
		}

		/// <summary>Marks every row as retrieved and unchanged and empties the delete buffer, as after a successful update.</summary>
		public void ResetUpdate()
		{
			Deleted.Clear();
			foreach (DwRow r in Primary.Concat(Filtered))
			{
				r.IsNew = r.Modified = false;
				r.Orig = (object[])r.Cur.Clone();
			}
		}

		/// <summary>Appends tab-separated text rows (columns by position); returns the number of rows added.</summary>
		public int ImportString(string text)
		{
			int n = 0;
			foreach (string line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
			{
				if (line.Length == 0) continue;
				DwRow r = NewRow();
				string[] f = line.Split('\t');
				for (int i = 0; i < f.Length && i < Columns.Count; i++)
					r.Cur[i] = Columns[i].Kind == 'S' ? f[i] : ToKind(Columns[i].Kind, f[i]);
				r.Modified = true;
				Primary.Add(r);
				n++;
			}
			if (CurrentRow == 0 && Primary.Count > 0) CurrentRow = 1;
			return n;
		}

		public int ModifiedCount => Primary.Concat(Filtered).Count(r => r.Modified);

		/// <summary>First row in start..end (searching backwards when end &lt; start) where the expression is true; 0 when none.</summary>
		public int FindRow(string expr, int start, int end)
		{
			DwFunc f = DwExpression.Compile(this, expr);
			int step = end >= start ? 1 : -1;
			if (step > 0) { start = Math.Max(start, 1); end = Math.Min(end, Primary.Count); }
			else { start = Math.Min(start, Primary.Count); end = Math.Max(end, 1); }
			for (int i = start; step > 0 ? i <= end : i >= end; i += step)
			{
				if (DwExpression.Truth(f(new EvalCtx { M = this, Row = Primary[i - 1], RowNo = i })) == true) return i;
			}
			return 0;
		}

		public void SetSort(string spec)
		{
			// A null spec is taken here as an empty sort, whereas PowerBuilder's SetSort opens a
			// dialog for the user to specify the sort criteria when given null.
			SortKeys(spec ?? string.Empty);
			SortSpec = spec ?? string.Empty;
		}

		private List<KeyValuePair<DwFunc, bool>> SortKeys(string spec)
		{
			var keys = new List<KeyValuePair<DwFunc, bool>>();
			var parts = new List<string>();
			int depth = 0, st = 0;
			bool quoted = false;
			for (int i = 0; i <= spec.Length; i++)
			{
				char c = i < spec.Length ? spec[i] : ',';
				if (c == '\'' || c == '"') quoted = !quoted;
				else if (!quoted && c == '(') depth++;
				else if (!quoted && c == ')') depth--;
				else if (!quoted && depth == 0 && c == ',') { parts.Add(spec.Substring(st, i - st).Trim()); st = i + 1; }
			}
			foreach (string part in parts.Where(x => x.Length > 0))
			{
				string e = part;
				bool desc = false;
				int sp = part.LastIndexOf(' ');
				if (sp > 0)
				{
					string dir = part.Substring(sp + 1);
					if (dir.Equals("A", StringComparison.OrdinalIgnoreCase) || dir.Equals("D", StringComparison.OrdinalIgnoreCase))
					{
						desc = dir.Equals("D", StringComparison.OrdinalIgnoreCase);
						e = part.Substring(0, sp);
					}
				}
				keys.Add(new KeyValuePair<DwFunc, bool>(DwExpression.Compile(this, e), desc));
			}
			return keys;
		}

		/// <summary>Orders the primary buffer by the sort criteria; nulls come first in ascending order.</summary>
		public void Sort()
		{
			var keys = SortKeys(SortSpec);
			if (keys.Count == 0) return;
			var vals = Primary.Select((r, i) => new { r, v = keys.Select(k => k.Key(new EvalCtx { M = this, Row = r, RowNo = i + 1 })).ToArray(), i }).ToList();
			vals.Sort((a, b) =>
			{
				for (int k = 0; k < keys.Count; k++)
				{
					object x = a.v[k], y = b.v[k];
					int c = x == null ? (y == null ? 0 : -1) : y == null ? 1 : DwExpression.Cmp(x, y).Value;
					if (c != 0) return keys[k].Value ? -c : c;
				}
				return a.i.CompareTo(b.i);
			});
			Primary.Clear();
			Primary.AddRange(vals.Select(x => x.r));
		}

		public void SetFilter(string expr)
		{
			// A null expression is taken here as no filter, whereas PowerBuilder's SetFilter opens
			// a dialog for the user to specify the filter when given null.
			if (!string.IsNullOrWhiteSpace(expr)) DwExpression.Compile(this, expr);
			FilterSpec = expr ?? string.Empty;
		}

		/// <summary>Keeps in the primary buffer the rows for which the filter is true and moves the others to the filter buffer.</summary>
		public void Filter()
		{
			var all = Primary.Concat(Filtered).ToList();
			Primary.Clear(); Filtered.Clear();
			DwFunc f = string.IsNullOrWhiteSpace(FilterSpec) ? null : DwExpression.Compile(this, FilterSpec);
			for (int i = 0; i < all.Count; i++)
			{
				if (f == null || DwExpression.Truth(f(new EvalCtx { M = this, Row = all[i], RowNo = i + 1 })) == true) Primary.Add(all[i]);
				else Filtered.Add(all[i]);
			}
			if (CurrentRow > Primary.Count) CurrentRow = Primary.Count;
		}

		// ---- drop-down children ---------------------------------------------------------------------
		/// <summary>The child DataWindow of a column's DropDownDataWindow (dddw.name), read from LibraryList,
		/// or else holding just the dddw.datacolumn and dddw.displaycolumn as text columns.</summary>
		public DwModel GetChild(string column)
		{
			DwModel child;
			if (children.TryGetValue(column, out child)) return child;
			DwItem o = FindObject(column);
			string name = o?.Get("dddw.name");
			if (string.IsNullOrEmpty(name)) throw new ArgumentException("GetChild: " + column + " has no DropDownDataWindow");
			child = new DwModel { LibraryList = LibraryList };
			string syntax = LoadFromLibrary(name);
			if (syntax == null)
			{
				string data = o.Get("dddw.datacolumn", column), disp = o.Get("dddw.displaycolumn", data);
				var sb = new StringBuilder("datawindow(processing=1) table(");
				foreach (string c in new[] { data, disp }.Distinct(StringComparer.OrdinalIgnoreCase)) sb.Append("column=(type=char(255) name=" + c + " dbname='" + c + "') ");
				sb.Append(")");
				int id = 1;
				foreach (string c in new[] { data, disp }.Distinct(StringComparer.OrdinalIgnoreCase)) sb.Append(" column(band=detail id=" + id++ + " name=" + c + " visible='1')");
				syntax = sb.ToString();
			}
			child.Create(syntax);
			children[column] = child;
			return child;
		}

		/// <summary>LookupDisplay(column): the display value the column's drop-down shows for a data value.</summary>
		public object LookupDisplay(string column, object value)
		{
			if (value == null) return string.Empty;
			DwItem o = FindObject(column);
			if (o == null || string.IsNullOrEmpty(o.Get("dddw.name"))) return DwExpression.Str(value);
			DwModel child = GetChild(column);
			int dc = child.ColumnIndex(o.Get("dddw.datacolumn", column)), sc = child.ColumnIndex(o.Get("dddw.displaycolumn", column));
			DwRow hit = child.Primary.FirstOrDefault(r => dc >= 0 && DwExpression.Cmp(r.Cur[dc], value) == 0);
			return hit != null && sc >= 0 ? DwExpression.Str(hit.Cur[sc]) : DwExpression.Str(value);
		}

		// ---- pointer --------------------------------------------------------------------------------
		/// <summary>The object at a point in pixels, laying the bands out as header, detail rows, summary, footer.</summary>
		public ObjectAtPointer ObjectAt(int px, int py)
		{
			// Pixels become DataWindow units by fixed factors here. Units 0 (PowerBuilder units)
			// use constant ratios, units 2 and 3 (thousandths of an inch and of a centimetre)
			// assume 96 dots per inch, and pixels (units 1) keep factor 1. The real runtime takes
			// these conversions from the display resolution and, for PowerBuilder units, from the
			// system font.
			double fx = 1, fy = 1;
			switch (Dw.Get("units", "0"))
			{
				case "0": fx = 4.59; fy = 4.0; break;
				case "2": fx = fy = 1000 / 96.0; break;
				case "3": fx = fy = 2540 / 96.0; break;
			}
			double x = px * fx + HScroll, y = py * fy;
			double hh = BandHeight("header"), dh = BandHeight("detail"), sh = BandHeight("summary");
			BandType band;
			int row = 0;
			if (y < hh) band = BandType.Header;
			else
			{
				y -= hh;
				int n = dh > 0 ? (int)(y / dh) : int.MaxValue;
				if (n < Primary.Count) { band = BandType.Detail; row = n + 1; y -= n * dh; }
				else
				{
					y -= Primary.Count * dh;
					if (y < sh) band = BandType.Summary; else { band = BandType.Footer; y -= sh; }
				}
			}
			string bandName = band.ToString().ToLowerInvariant();
			DwItem hit = Objects.FirstOrDefault(o => o.Get("band", "detail").Equals(bandName, StringComparison.OrdinalIgnoreCase)
				&& !o.Get("visible", "1").TrimStart('"').StartsWith("0")
				&& Num(o, "x") <= x && x <= Num(o, "x") + Num(o, "width") && Num(o, "y") <= y && y <= Num(o, "y") + Num(o, "height"));
			return new ObjectAtPointer(new GraphicObject(hit == null ? "datawindow" : hit.Name), new Band(band), row);
		}

		private double BandHeight(string band)
		{
			DwItem b;
			double h;
			return Bands.TryGetValue(band, out b) && double.TryParse(b.Get("height", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out h) ? h : 0;
		}

		private static double Num(DwItem o, string attr)
		{
			double d;
			return double.TryParse(o.Get(attr, "0").Split('\t')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
		}
	}
}
