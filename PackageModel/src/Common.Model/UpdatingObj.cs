/*
 * UpdatingObj pairs an update code with a version and root URL; UpdateCode defines four code
 * strings, "0" to "3", as constants.
 */
using System;

namespace Common.Model
{
    public class UpdatingObj
    {
        public string UpdateCode { get; set; }
        public string Version { get; set; }
        public string RootUpdateURL { get; set; }
    }

    public class UpdateCode
    {
        public const string SERVERMANAGER = "0";
        public const string OPT = "1";
        public const string QRSALE = "2";
        public const string PRINTER = "3";
    }

}
