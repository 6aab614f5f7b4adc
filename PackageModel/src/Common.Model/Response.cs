/*
 * Reply envelope: command code, string response code, untyped payload object.
 */
using System;

namespace Common.Model
{
    public class Response
    {
        public string commandCode { get; set; }
        public string responseCode { get; set; }
        public Object responseData { get; set; }
    }
}
