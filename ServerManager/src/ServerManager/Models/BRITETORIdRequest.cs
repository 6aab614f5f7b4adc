/*
 * A lookup request. getPLXIDNew sends requestid, licenseid, type and value, and copies apiname
 * into the response.
 */
namespace ServerManager.Models
{
    public class BRITETORIdRequest
    {
        public string apiname { get; set; }
        public string requestid { get; set; }
        public string licenseid { get; set; }
        public string type { get; set; }
        public string value { get; set; }
    }
}
