/*
 * Fills a DataWindow DataStore from a list of xdic rows. It first asks the DataWindow for its
 * objects and keeps only detail-band columns, recording each column's base type. Then it appends
 * one row per xdic and sets each kept column through the typed setter matching that type. Objects
 * whose properties cannot be described are skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO.Pipes;

using Jalmevik;

using gxdic = System.Collections.Generic.List<g.xdic>;
using g;
using Sybase.DataWindow;

public static class Sybase_ext
{
    public static void ImportJson(this Sybase.DataWindow.DataStore dwo, List<xdic> data)
    {
        string UseColumn = string.Empty;
        string band = string.Empty;
        string xtype = string.Empty;
        int index = 0;
        List<xdic> filter = new List<xdic>();
        string coltype = string.Empty;
        string columnname = string.Empty;
        // Tabs and spaces between object names are turned into commas, and the outer commas
        // produce empty pieces that the loop skips.
        UseColumn = "," + dwo.Describe("DataWindow.Objects").Replace("\t", ",").Replace(" ", ",") + ",";
        string[] ls_UseColumn = UseColumn.Split(new char[] { ',' });
        foreach (string c in ls_UseColumn)
        {
            if (c.Trim() == string.Empty) continue;
            try
            {
                band = dwo.Describe(c.Trim() + ".band").ToLower();
            }
            catch { continue; }
            if (band != "detail") continue;
            try
            {
                xtype = dwo.Describe(c.Trim() + ".type").ToLower();
            }
            catch { continue; }
            if (xtype != "column") continue;
            try
            {
                coltype = dwo.Describe(c.Trim() + ".coltype");
                // A size suffix is cut off, so "decimal(2)" becomes "decimal" and "char(20)"
                // becomes "char", which lets the switch below match on the base name.
                if (coltype.IndexOf("(") > 0) coltype = coltype.Substring(0, coltype.IndexOf("("));
            }
            catch { continue; }
            filter.Add(new xdic
            {
                {"name",c},
                {"type",xtype},
                {"band",band},
                {"datatype",coltype }
            });
        }
        foreach (xdic item in data)
        {
            // Each input row becomes a new row, and its returned row number addresses every setter
            // call.
            index = dwo.InsertRow(0);
            foreach (xdic zi in filter)
            {
                columnname = zi.GetString("name");
                // A null value skips only that column and leaves its default in the new row;
                // continue here moves on to the next column.
                switch (item[columnname])
                {
                    case null: continue;
                }
                // The match is case-sensitive on the described type. Any type not listed, such as
                // "char", is written as a string.
                switch (zi.GetString("datatype"))
                {
                    case "decimal":
                    case "long":
                    case "int":
                    case "double":
                    case "float":
                    case "number":
                    case "real":
                    case "ulong":
                        dwo.SetItemDecimal(index, columnname, item.GetDecimal(columnname));
                        break;
                    case "datetime":
                    case "date":
                    case "time":
                        dwo.SetItemDateTime(index, columnname, item.GetDateTime(columnname));
                        break;
                    default:
                        dwo.SetItemString(index, columnname, item.GetString(columnname));
                        break;
                }
            }
        }
    }
}
