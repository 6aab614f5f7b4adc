/*
 * Holds a record id, a table name and a query text.
 */
namespace ServerManager.Controller
{
    public class QueryStr
    {
        public long RecordID { get; set; }
        public string Table { get; set; }
        public string Query { get; set; }

    }
}
