/*
 * Holds one shared GUID string constant for the core library.
 */
namespace VelvoBex.Core.Common
{
    public class Defaults
    {
        public const string CBFSGuid = "713CC6CE-B3E2-4fd9-838D-D28F558F6866";
    }
}
