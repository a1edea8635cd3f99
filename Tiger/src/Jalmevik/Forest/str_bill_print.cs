/*
 * Describes a bill print layout by id, code and name, with bill_type defaulting to DataWindow,
 * plus syntax text and a temporary file path.
 */
namespace Jalmevik.Forest
{
    public class str_bill_print
    {
        public string id = string.Empty;
        public string code = string.Empty;
        public string name = string.Empty;
        public string bill_type = "DataWindow";
        public string cxfs = string.Empty;
        public string syntax = string.Empty;
        public string tmpFile = string.Empty;
    }
}
