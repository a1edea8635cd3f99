/*
 * Maps a shop-type name to a warehouse interface subclass, creates it by reflection, and holds the
 * fields and overridable hooks that subclasses share.
 */
using System;
using System.Web;
using System.Windows.Forms;

namespace Jalmevik.Forest.wms
{
    public class n_wms : Jalmevik.Forest.n_eShop.n_eShop
    {
        public static n_wms CreateInterFace(string as_shoptype,string as_mis="")
        {
            string ls_type = string.Empty;
            n_wms nw = null;
            System.Runtime.Remoting.ObjectHandle oh = null;

            // Lowercasing makes the match ignore case, so "京东ERP" becomes "京东erp" and maps to
            // n_wms_jderp.
            switch (as_shoptype.ToLower())
            {
                case "合汇世纪": ls_type = "n_wms_hhsj"; break;
                case "京东erp": ls_type = "n_wms_jderp"; break;
                case "京东ERP": ls_type = "n_wms_jderp"; break;
            }
            // An unrecognised shop type leaves ls_type empty, so null is returned.
            if (ls_type != string.Empty)
            {
                try
                {
                    // A null assembly name looks the type up in the executing assembly.
                    oh = System.Activator.CreateInstance(null, "Jalmevik.Forest.wms." + ls_type);
                    object objRet = oh.Unwrap();
                    // If the created object is not an n_wms, nw stays null.
                    if (objRet is n_wms)
                    {
                        nw = objRet as n_wms;
                    }
                }
                catch (Exception Ex)
                {
                    // Creation failures are only written to the console, and the method returns
                    // null.
                    Console.WriteLine(Ex.Message);
                }
            }

            return nw;
        }

        public string url = string.Empty;
        public string Items = string.Empty;
        public string method = "POST";
        public string ContentType = string.Empty;
        public g.xdic p = null;

        public virtual void Init(g.xdic ji)
        {
            if (ji == null)
            { }
        }

        public virtual void PostToServer(string ls_item, object obj1, string as_lastdate = "")
        { }
      
    }
}
