/*
 * Inbound command envelope: command code, client id, untyped payload object.
 */
using System;

namespace Common.Model
{
    public class Request
    {
        public string commandCode { get; set; }
        public int clienId { get; set; }
        public Object requestData { get; set; }
    }
}
