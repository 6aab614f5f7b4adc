/*
 * Holds one error-log row read from S3MErrorLog and renders it as the INSERT statement that
 * KTMSyncError sends to the server.
 */
using System;
using Common.Utilities;
namespace ServerManager.Synchronize
{
    public class S3SQLLog
    {
        public long I { get; set; }
        public string Name { get; set; }
        public long AyDate { get; set; }
        public string Description { get; set; }
        public String POS { get; set; }
        /// <summary>
        /// Numbers go in unquoted; text fields pass through ValidationUtil.valOrNull.
        /// </summary>
        public string ToSQLString()
        {
            return string.Format("Insert into S3MErrorLog (I, Name, Description, AyDate, POS) Values ({0}, {1}, {2}, {3}, {4})",
                this.I,
                ValidationUtil.valOrNull(this.Name),
                ValidationUtil.valOrNull(this.Description),
                this.AyDate,
                ValidationUtil.valOrNull(this.POS));
        }
    }
}
