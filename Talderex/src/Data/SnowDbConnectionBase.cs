/*
 * Abstract base for a database connection. A derived class supplies six raw-SQL primitives, and
 * this class layers two things on top of them. First, composite-format overloads that run
 * string.Format and then delegate. Second, typed scalar readers built on GetObject that turn a
 * null result or DBNull into zero or an empty string. It also has helpers that render values as
 * quoted SQL string literals or as integers, for splicing into SQL text.
 */
using System;

namespace Talderex.Data
{
    public abstract class SnowDbConnectionBase : ISnowDbConnection
    {
        public abstract int Execute(string sql);

        public abstract int ExecuteTransaction(string sql);

        public abstract System.Data.Common.DbDataReader GetReader(string sql);

        public abstract System.Data.DataTable GetTable(string sql);

        public abstract object GetObject(string sql);

        public abstract bool Exists(string sql);

        /// <summary>
        /// Each format overload builds the final SQL with string.Format before delegating, so the
        /// arguments become literal SQL text. Literal braces in the format must be doubled, and a
        /// placeholder index with no argument throws FormatException before anything reaches the
        /// database.
        /// </summary>
        public int Execute(string format, params object[] args)
        {
            return Execute(string.Format(format, args));
        }

        public int ExecuteTransaction(string format, params object[] args)
        {
            return ExecuteTransaction(string.Format(format, args));
        }

        public System.Data.Common.DbDataReader GetReader(string format, params object[] args)
        {
            return GetReader(string.Format(format, args));
        }

        public System.Data.DataTable GetTable(string format, params object[] args)
        {
            return GetTable(string.Format(format, args));
        }

        public object GetObject(string format, params object[] args)
        {
            return GetObject(string.Format(format, args));
        }

        public bool Exists(string format, params object[] args)
        {
            return Exists(string.Format(format, args));
        }

        /// <summary>
        /// A null result (no row) and DBNull (SQL NULL) both yield 0, so a caller cannot tell them
        /// apart from a stored zero. Otherwise Convert.ToInt32 handles numeric types and numeric
        /// strings, throwing FormatException or OverflowException, for example for a long of
        /// 3000000000.
        /// </summary>
        public int GetInt32(string sql)
        {
            object obj = GetObject(sql);

            if (obj == null || obj is DBNull)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(obj);
            }
        }

        public int GetInt32(string format, params object[] args)
        {
            return GetInt32(string.Format(format, args));
        }

        /// <summary>
        /// Same null and DBNull rule as GetInt32, widened to long through Convert.ToInt64.
        /// </summary>
        public long GetInt64(string sql)
        {
            object obj = GetObject(sql);

            if (obj == null || obj is DBNull)
            {
                return 0L;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }

        public long GetInt64(string format, params object[] args)
        {
            return GetInt64(string.Format(format, args));
        }

        public float GetFloat(string sql)
        {
            object obj = GetObject(sql);

            if (obj == null || obj is DBNull)
            {
                return 0.0f;
            }
            else
            {
                return Convert.ToSingle(obj);
            }
        }

        public float GetFloat(string format, params object[] args)
        {
            return GetFloat(string.Format(format, args));
        }

        public double GetDouble(string sql)
        {
            object obj = GetObject(sql);

            if (obj == null || obj is DBNull)
            {
                return 0.0d;
            }
            else
            {
                return Convert.ToDouble(obj);
            }
        }

        public double GetDouble(string format, params object[] args)
        {
            return GetDouble(string.Format(format, args));
        }

        public decimal GetDecimal(string sql)
        {
            object obj = GetObject(sql);

            if (obj == null || obj is DBNull)
            {
                return 0M;
            }
            else
            {
                return Convert.ToDecimal(obj);
            }
        }

        public decimal GetDecimal(string format, params object[] args)
        {
            return GetDecimal(string.Format(format, args));
        }

        /// <summary>
        /// Non-null values go through ToString, so dates and numbers come back formatted by the
        /// current culture.
        /// </summary>
        public string GetString(string sql)
        {
            object obj = GetObject(sql);

            if (obj == null || obj is DBNull)
            {
                return string.Empty;
            }
            else
            {
                return obj.ToString();
            }
        }

        public string GetString(string format, params object[] args)
        {
            return GetString(string.Format(format, args));
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote, so it's becomes
        /// 'it''s'. A null gives the empty literal '' rather than NULL.
        /// </summary>
        public string ET(object obj)
        {
            if (obj == null)
            {
                return "''";
            }
            else
            {
                return "'" + obj.ToString().Replace("'", "''") + "'";
            }
        }

        /// <summary>
        /// Like ET, except that null becomes the unquoted NULL keyword. DBNull.Value is not null,
        /// and its ToString is empty, so it becomes ''.
        /// </summary>
        public string ETNull(object obj)
        {
            if (obj == null)
            {
                return "NULL";
            }
            else
            {
                return "'" + obj.ToString().Replace("'", "''") + "'";
            }
        }

        /// <summary>
        /// Parses the value's text with int.TryParse. "42" gives 42, while null, non-numeric text,
        /// "3.5" and anything outside the int range all give 0.
        /// </summary>
        public int EV(object obj)
        {
            if (obj == null)
            {
                return 0;
            }
            else
            {
                int value = 0;

                if (int.TryParse(obj.ToString(), out value))
                {
                    return value;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
