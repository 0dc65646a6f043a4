/*
 * Holds one row of stored-procedure metadata; ApiMethodInfo uses the name, the internal flag, the
 * output property CSV, the description and the remarks.
 */
using Privobex.Data;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    internal sealed class StoredProcInfo
    {
        public string StoredProc_Name
        {
            get;
            set;
        }
        /// <summary>
        /// ApiMethodInfo uses this directly as a boolean condition to leave internal procedures
        /// out.
        /// </summary>
        public YNIndicator Internal_Indicator
        {
            get;
            set;
        }
        public string ReturnType_Name
        {
            get;
            set;
        }
        public string DataTableNames_Csv
        {
            get;
            set;
        }
        public string OutputPropertyNames_Csv
        {
            get;
            set;
        }
        public string Description_Text
        {
            get;
            set;
        }
        public string Remarks_Text
        {
            get;
            set;
        }
    }
}
