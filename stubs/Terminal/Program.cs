// Stand-in for the station terminal: sends one request file to KTMS as UTF-16LE + EOT and prints the reply.
// Usage: Terminal <host> <port> <request.json>
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Terminal
{
    public static class Program
    {
        private const char EOT = (char)4;

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Terminal <host> <port> <request.json>");
                return 2;
            }
            Console.OutputEncoding = Encoding.UTF8;
            string request = File.ReadAllText(args[2]).Trim();

            using (TcpClient client = new TcpClient(args[0], int.Parse(args[1])))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] data = Encoding.Unicode.GetBytes(request + EOT);
                stream.Write(data, 0, data.Length);

                // read until EOT or until the server closes; UTF-16LE may split a char across reads
                Decoder decoder = Encoding.Unicode.GetDecoder();
                StringBuilder reply = new StringBuilder();
                byte[] buffer = new byte[10 * 1024];
                char[] chars = new char[buffer.Length];
                int n;
                while (reply.ToString().IndexOf(EOT) < 0 && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    reply.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));

                string text = reply.ToString();
                int eot = text.IndexOf(EOT);
                Console.WriteLine(eot >= 0 ? text.Substring(0, eot) : text);
                return eot >= 0 ? 0 : 1;
            }
        }
    }
}
