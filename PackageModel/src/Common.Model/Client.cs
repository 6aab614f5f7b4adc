/*
 * Per-connection state for a socket client: identifiers, peer IP, the Socket itself, and a byte
 * Buffer alongside a StringBuilder and Decoder.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace Common.Model
{
    public class Client
    {
        public string SessionId { get; set; }
        public string ClientId { get; set; }
        public string ClientIP { get; set; }
        public byte[] Buffer { get; set; }
        public StringBuilder sb { get; set; }
        public Decoder decoder { get; set; }
        public Socket ClientSocket;

        ~Client()
        {
        }
    }
}
