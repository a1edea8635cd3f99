/*
 * Converts the rows of an IDataReader into a line-based, tab-separated text format headed by "V1",
 * and parses that text back into a JsenTable of JsenRow objects described by JsenColumnSchema
 * entries. Serialize writes five header lines (version, an empty table name, the row count, the
 * options and a reserved 0), then one column line, then one line per row. The row count is
 * inserted only after all rows have been read. Deserialize checks the header lines in that order
 * and then either builds typed rows that share the table's column array or, with getrawdata, keeps
 * the remaining text as RowsRaw. Tab, LF and CR inside strings are swapped for control characters
 * 7, 8 and 0xB so that each row stays on one line. A second Serialize overload writes a headerless
 * tab-separated file with its own character mapping.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Talderex.Data
{
    /// <summary>
    /// Describes one column as read from the column line: Name, the one-letter JsenTypeName code
    /// (I, S, M, T or B), and the optional DbTypeName and ClrTypeName parts that follow it after
    /// commas. Deserialize fills these fields through the internal setters.
    /// </summary>
    public class JsenColumnSchema
    {
        private string @__Name;
        /// <summary>
        /// 字段名
        /// </summary>
        public string Name
        {
            get { return @__Name; }
            internal set { @__Name = value; }
        }

        private string @__JsenTypeName;
        public string JsenTypeName
        {
            get { return @__JsenTypeName; }
            internal set { @__JsenTypeName = value; }
        }

        private string @__DbTypeName;
        public string DbTypeName
        {
            get { return @__DbTypeName; }
            internal set { @__DbTypeName = value; }
        }

        private string @__ClrTypeName;
        public string ClrTypeName
        {
            get { return @__ClrTypeName; }
            internal set { @__ClrTypeName = value; }
        }

        protected internal JsenColumnSchema()
        {
        }
    }

    /// <summary>
    /// One parsed record. _dataFields holds the values by column position, and _schemaColumns is
    /// the table's shared column array, so both arrays have the same length. A null entry stands
    /// for a database null (the N marker).
    /// </summary>
    public class JsenRow
    {
        private JsenColumnSchema[] @__SchemaColumns;
        internal JsenColumnSchema[] _schemaColumns
        {
            get { return @__SchemaColumns; }
            set { @__SchemaColumns = value; }
        }

        private Object[] @__DataFields;
        internal Object[] _dataFields
        {
            get { return @__DataFields; }
            set { @__DataFields = value; }
        }

        public int FieldCount
        {
            get
            {
                return _dataFields.Length;
            }
        }

        public object this[int index]
        {
            get
            {
                return GetValue(index);
            }
        }

        public object this[string name]
        {
            get
            {
                return GetValue(name);
            }
        }

        protected internal JsenRow(JsenColumnSchema[] columns)
        {
            _schemaColumns = columns;
            _dataFields = new Object[columns.Length];
        }

        public int GetOrdinal(string name)
        {
            // Lower-cases the requested name because Serialize writes column names in lower case,
            // which makes lookup case-insensitive for the caller. Returns -1 when no column
            // matches, and the name-based getters then fail with IndexOutOfRangeException on index
            // -1.
            return Array.FindIndex(_schemaColumns, s => s.Name == name.ToLower());
        }

        public string GetName(int index)
        {
            return _schemaColumns[index].Name;
        }

        public string GetJsenTypeName(int index)
        {
            return _schemaColumns[index].JsenTypeName;
        }

        public string GetJsenTypeName(string name)
        {
            return GetJsenTypeName(GetOrdinal(name));
        }

        public string GetDbTypeName(int index)
        {
            return _schemaColumns[index].DbTypeName;
        }

        public string GetDbTypeName(string name)
        {
            return GetDbTypeName(GetOrdinal(name));
        }

        public string GetClrTypeName(int index)
        {
            return _schemaColumns[index].ClrTypeName;
        }

        public string GetClrTypeName(string name)
        {
            return GetClrTypeName(GetOrdinal(name));
        }

        /// <summary>
        /// Deserialize stores null for the N marker, so a null field is what counts as a database
        /// null here.
        /// </summary>
        public bool IsDBNull(int index)
        {
            return _dataFields[index] == null;
        }

        public bool IsDBNull(string name)
        {
            return IsDBNull(GetOrdinal(name));
        }

        /// <summary>
        /// Unboxes directly, so a null field or a value of another type throws instead of being
        /// converted.
        /// </summary>
        public int GetInt32(int index)
        {
            return (int)_dataFields[index];
        }

        public int GetInt32(string name)
        {
            return GetInt32(GetOrdinal(name));
        }

        public decimal GetDecimal(int index)
        {
            return (decimal)_dataFields[index];
        }

        public decimal GetDecimal(string name)
        {
            return GetDecimal(GetOrdinal(name));
        }

        /// <summary>
        /// Uses as, so a field that is null or not a string yields null instead of throwing.
        /// </summary>
        public string GetString(int index)
        {
            return _dataFields[index] as string;
        }

        public string GetString(string name)
        {
            return GetString(GetOrdinal(name));
        }

        public DateTime GetDateTime(int index)
        {
            return (DateTime)_dataFields[index];
        }

        public DateTime GetDateTime(string name)
        {
            return GetDateTime(GetOrdinal(name));
        }

        /// <summary>
        /// Uses as, so a null field or a non-byte[] value yields null.
        /// </summary>
        public byte[] GetBytes(int index)
        {
            return _dataFields[index] as byte[];
        }

        public byte[] GetBytes(string name)
        {
            return GetBytes(GetOrdinal(name));
        }

        public object GetValue(int index)
        {
            return _dataFields[index];
        }

        public object GetValue(string name)
        {
            return GetValue(GetOrdinal(name));
        }
    }

    public class JsenTable : IEnumerable
    {
        #region Properties

        private string @__Name;
        public string Name
        {
            get { return __Name; }
            private set { __Name = value; }
        }

        private JsenColumnSchema[] @__Columns;
        public JsenColumnSchema[] Columns
        {
            get { return __Columns; }
            private set { __Columns = value; }
        }

        private JsenRow[] @__Rows;
        public JsenRow[] Rows
        {
            get { return __Rows; }
            private set { __Rows = value; }
        }

        private string @__RowsRaw;
        public string RowsRaw
        {
            get { return __RowsRaw; }
            private set { __RowsRaw = value; }
        }

        #endregion

        public JsenRow this[int index]
        {
            get
            {
                return Rows[index];
            }
        }

        protected JsenTable()
        {
        }

        protected JsenTable(string name)
        {
            Name = name;
        }

        /// <summary>
        /// After a raw-mode Deserialize, Rows stays null, so this method and the indexer throw
        /// NullReferenceException in that case.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        /// <summary>
        /// Starts the builder at 1024 characters and delegates to the overload that appends.
        /// </summary>
        public static string Serialize(IDataReader dr, JsenTableSerializeOptionEnum options)
        {
            StringBuilder sb = new StringBuilder(1024);
            Serialize(dr, options, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Appends to sb instead of replacing its content. position records where this table's text
        /// begins, so the row count can be inserted at the right offset even when sb already held
        /// text.
        /// </summary>
        public static void Serialize(IDataReader dr, JsenTableSerializeOptionEnum options, StringBuilder sb)
        {
            int position = sb.Length;

            // version code
            sb.Append("V1");
            sb.Append('\n');

            // table name
            sb.Append('\n');

            // row size
            int rowsposition = sb.Length - position;
            // rowsposition is the length of "V1\n\n", which is 4. The count inserted at the end
            // lands just before this newline and becomes the third line; for 12 rows the text
            // starts "V1\n\n12\n".
            sb.Append('\n');

            // serialize options.
            sb.Append(options);
            // The options text just appended is the enum's ToString output, which Deserialize
            // reads back with Enum.TryParse.
            sb.Append('\n');

            // reserve size(? N)
            sb.Append(0);
            // The reserved value just written must stay 0, because Deserialize rejects any other
            // value.
            sb.Append('\n');

            // columns name&type
            char[] tchars = new char[] { ':', ',', '\t', '\r', '\n' };
            // tchars are the separators of the column line, which a column name must not contain.
            // chars are the substitutes used for tab, LF and CR in string values, so a string that
            // already contains one of them could not be restored and is rejected.
            char[] chars = new char[] { (char)7, (char)8, (char)0xB };
            string value;
            Type type;
            for (int i = 0; i < dr.FieldCount; i++)
            {
                // Names are lower-cased here, which is why JsenRow.GetOrdinal lower-cases its
                // argument.
                value = dr.GetName(i).ToLower();
                if (value.IndexOfAny(tchars) != -1) throw new ArgumentException("字段名包含非法字符。");
                if (i != 0) sb.Append('\t');
                sb.Append(value);
                sb.Append(':');
                type = dr.GetFieldType(i);
                // Only int, string, decimal, DateTime and byte[] columns are accepted, coded I, S,
                // M, T and B. Any other type throws NotSupportedException before any row is read.
                if (type == typeof(int))
                    sb.Append('I');
                else if (type == typeof(string))
                    sb.Append('S');
                else if (type == typeof(decimal))
                    sb.Append('M');
                else if (type == typeof(DateTime))
                    sb.Append('T');
                else if (type == typeof(byte[]))
                    sb.Append('B');
                else
                    throw new NotSupportedException(type.ToString());
                // With dbtype, the provider's type name follows after a comma; with clrtype, the
                // CLR name follows. Deserialize treats the second comma part as DbTypeName and the
                // third as ClrTypeName.
                if (options.HasFlag(JsenTableSerializeOptionEnum.dbtype))
                {
                    sb.Append(',');
                    sb.Append(dr.GetDataTypeName(i));
                }
                if (options.HasFlag(JsenTableSerializeOptionEnum.clrtype))
                {
                    sb.Append(',');
                    // Substring(7) drops the first seven characters of the full type name; for
                    // example, "System.Int32" becomes "Int32".
                    sb.Append(dr.GetFieldType(i).ToString().Substring(7));
                }
            }

            // rows
            int count = dr.FieldCount;
            object[] objs = new object[count];
            int row = 0;
            while (dr.Read())
            {
                // Each row starts with a newline, so the column line ends only when a row follows,
                // and the text has no trailing newline.
                sb.Append('\n');
                dr.GetValues(objs);
                for (int i = 0; i < count; i++)
                {
                    if (i != 0) sb.Append('\t');
                    var current = objs[i];
                    // A database null is written as the single letter N.
                    if (current is DBNull)
                    {
                        sb.Append("N");
                    }
                    else if (current is string)
                    {
                        string currentstr = current as string;
                        if (currentstr.IndexOfAny(chars) != -1) throw new ArgumentException("字段值包含非法字符。");
                        // Tab, LF and CR are mapped to 7, 8 and 0xB, so "a\tb" is written as a,
                        // char 7, b. Deserialize reverses this mapping.
                        sb.Append(currentstr
                            .Replace('\t', '\u0007')
                            .Replace('\n', '\u0008')
                            .Replace('\r', '\u000B'));
                    }
                    else if (current is byte[])
                    {
                        // Bytes become uppercase hex without separators: BitConverter gives
                        // "0A-FF" for {0x0A, 0xFF}, and removing the dashes leaves "0AFF".
                        sb.Append(BitConverter.ToString(current as byte[]).Replace("-", ""));
                    }
                    else
                    {
                        // int, decimal and DateTime use their default ToString, which follows the
                        // current culture, and Deserialize parses them with the current culture
                        // too.
                        sb.Append(current);
                    }
                }
                row++;
            }

            // The count is inserted last because it is known only after the reader is exhausted.
            sb.Insert(position + rowsposition, row);
        }

        /// <summary>
        /// 合理的纯文本序列化
        /// </summary>
        public static void Serialize(IDataReader dr, string filename)
        {
            // Writes a headerless file with one tab-separated line per row and no column names or
            // types. The text is buffered and passed to WriteRaw with Encoding.Default each time
            // it grows past 4,000,000 characters, and once more at the end.
            StringBuilder sb = new StringBuilder(4096000);
            FileStream fs = File.Create(filename);

            object[] objs = new object[dr.FieldCount];
            while (dr.Read())
            {
                dr.GetValues(objs);
                bool first = true;
                foreach (var o in objs)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append('\t');
                    }

                    // A database null is written as an empty field.
                    if (o is DBNull)
                    {
                    }
                    else if (o is int)
                    {
                        sb.Append(o);
                    }
                    else if (o is string)
                    {
                        // This format maps tab, CR and LF to 7, 8 and 0xB, which pairs CR and LF
                        // differently from the V1 format. It does not reject strings that already
                        // contain those characters.
                        sb.Append((o as string).Replace('\t', (char)7).Replace('\r', (char)8).Replace('\n', (char)0xB));
                    }
                    else if (
                        o is decimal
                        || o is DateTime
                        || o is Int64
                        || o is UInt64
                        || o is UInt32
                        || o is Int16
                        || o is UInt16
                        || o is Byte
                        || o is SByte)
                    {
                        // Other integer types, decimal and DateTime use their default ToString.
                        // Any other type, byte[] included, throws with the type name as the
                        // message.
                        sb.Append(o);
                    }
                    else
                    {
                        throw new Exception(o.GetType().ToString());
                    }
                }

                sb.Append('\n');

                // The check runs after each complete row, so the buffer can pass 4,000,000
                // characters by up to one row before it is written out.
                if (sb.Length > 4000000)
                {
                    fs.WriteRaw(Encoding.Default, sb.ToString());
                    sb.Length = 0;
                }
            }

            if (sb.Length > 0)
            {
                fs.WriteRaw(Encoding.Default, sb.ToString());
            }

            fs.Close();
        }

        public static JsenTable Deserialize(TextReader reader)
        {
            return Deserialize(reader, false);
        }

        /// <summary>
        /// The header lines are checked in order: exactly "V1"; a table-name line, which may be
        /// empty but must exist; an integer row count; option text that Enum.TryParse accepts; and
        /// a reserved line that must be 0. Any failure throws NotSupportedException.
        /// </summary>
        public static JsenTable Deserialize(TextReader reader, bool getrawdata)
        {
            if (reader.ReadLine() != "V1") throw new NotSupportedException("无法识别的版本信息。");

            string tablename = reader.ReadLine();
            if (tablename == null) throw new NotSupportedException("无效的表名。");

            int rows;
            if (!int.TryParse(reader.ReadLine(), out rows)) throw new NotSupportedException("无效的记录长度。");

            JsenTableSerializeOptionEnum options;
            if (!Enum.TryParse(reader.ReadLine(), out options)) throw new NotSupportedException("无效的配置信息。");

            int keep;
            if (!int.TryParse(reader.ReadLine(), out keep) || keep != 0) throw new NotSupportedException("无效的保留行长度。");

            JsenTable table = new JsenTable();
            table.Name = tablename;
            string line = reader.ReadLine();
            // A missing column line means there is no data: raw mode gets an empty RowsRaw, and
            // otherwise Columns and Rows become empty arrays.
            if (line == null)
            {
                if (getrawdata)
                {
                    table.RowsRaw = string.Empty;
                }
                else
                {
                    table.Columns = new JsenColumnSchema[0];
                    table.Rows = new JsenRow[0];
                }

                return table;
            }

            // Raw mode skips column parsing, so Columns stays null.
            if (!getrawdata)
            {
                // create columns.
                var parts = line.Split('\t');
                int partslength = parts.Length;
                table.Columns = new JsenColumnSchema[partslength];

                int index = 0;
                JsenColumnSchema scol;
                string[] attrs, sattrs;
                foreach (var part in parts)
                {
                    scol = new JsenColumnSchema();
                    // Each part has the form name:code[,dbtype[,clrtype]]. A part without a colon
                    // makes attrs[1] throw IndexOutOfRangeException.
                    attrs = part.Split(':');
                    scol.Name = attrs[0];
                    sattrs = attrs[1].Split(',');
                    scol.JsenTypeName = sattrs[0];
                    if (sattrs.Length > 1) scol.DbTypeName = sattrs[1];
                    if (sattrs.Length > 2) scol.ClrTypeName = sattrs[2];
                    table.Columns[index++] = scol;
                }
            }

            if (getrawdata)
            {
                // RowsRaw is the text after the column line, with the control characters turned
                // back into CR, tab and LF. The header row count is not applied in this mode.
                table.RowsRaw = reader.ReadToEnd()
                    .Replace((char)0xB, '\r')
                    .Replace((char)7, '\t')
                    .Replace((char)8, '\n');
            }
            else
            {
                // The array size comes from the header count. If the text has fewer row lines, the
                // remaining entries stay null, and lines beyond the count are not parsed.
                table.Rows = new JsenRow[rows];

                int index = 0;
                JsenRow row;
                string[] datas;
                string data;
                while ((line = reader.ReadLine()) != null && index < rows)
                {
                    datas = line.Split('\t');
                    // Every row line must split into exactly as many fields as there are columns.
                    if (table.Columns.Length != datas.Length) throw new ArgumentOutOfRangeException("datafields.Length");
                    // All rows reference the same Columns array instead of keeping copies.
                    row = new JsenRow(table.Columns);
                    table.Rows[index++] = row;
                    for (int i = 0; i < datas.Length; i++)
                    {
                        // Unescaping happens before the N check, so the marker is compared against
                        // the restored text.
                        data = datas[i].Replace((char)0xB, '\r')
                            .Replace((char)7, '\t')
                            .Replace((char)8, '\n');
                        if (data == "N")
                        {
                            row._dataFields[i] = null;
                        }
                        else
                        {
                            // Parsing follows the column's type code. Int32, Decimal and DateTime
                            // parse with the current culture, and an unknown code throws
                            // NotSupportedException.
                            switch (table.Columns[i].JsenTypeName)
                            {
                                case "I":
                                    row._dataFields[i] = Int32.Parse(data);
                                    break;
                                case "M":
                                    row._dataFields[i] = Decimal.Parse(data);
                                    break;
                                case "S":
                                    row._dataFields[i] = data;
                                    break;
                                case "T":
                                    row._dataFields[i] = DateTime.Parse(data);
                                    break;
                                case "B":
                                    // Each byte takes two hex characters: "0AFF" has length 4 and
                                    // yields {0x0A, 0xFF}. A final unpaired character is ignored.
                                    var bytes = new byte[data.Length / 2];
                                    for (int j = 0; j < bytes.Length; j++)
                                        bytes[j] = Byte.Parse(data.Substring(j * 2, 2), NumberStyles.AllowHexSpecifier);
                                    row._dataFields[i] = bytes;
                                    break;
                                default:
                                    throw new NotSupportedException();
                            }
                        }
                    }
                }
            }

            return table;
        }
    }
}
