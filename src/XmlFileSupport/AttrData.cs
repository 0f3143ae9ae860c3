/*
 * Carries the strings from one NVR tag. The constructor puts one string into all six text fields
 * and one array into all three list fields.
 */
using System.Windows.Forms;


namespace XmlFileSupport
{
    // Contains data from an NVR tag
    internal class AttrData
    {
        protected internal string Description;
        protected internal string Filename;
        protected internal string NVR_Display;
        protected internal string NVR_Bytes;
        protected internal string NVR_Address;
        protected internal string NVR_Options;
        protected internal string[] CompPartList;
        protected internal string[] CompSkuList;
        protected internal string[] OmitNvrList;

        public AttrData(string Str, string[] Arr)
        {
            Description   = Str;
            Filename      = Str;
            NVR_Display   = Str;
            NVR_Bytes     = Str;
            NVR_Address   = Str;
            NVR_Options   = Str;
            // All three list fields hold the same array reference, so changing an element through
            // one shows in all three until a field is reassigned.
            CompPartList  = Arr;
            CompSkuList   = Arr;
            OmitNvrList   = Arr;
        }
    }

}
