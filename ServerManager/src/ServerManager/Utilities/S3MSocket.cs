/*
 * Hosts the KTMS TCP server. Connections are accepted asynchronously, each client's bytes are
 * decoded as UTF-16 and accumulated until an EOT character (code 4) arrives, and the text before
 * it is parsed as JSON and handed to ExecuteCommand. Replies are serialized JSON passed through
 * Utils.createChecksum, terminated by EOT and encoded as UTF-16. The listener is a static field
 * shared by all instances and callbacks, so constructing another instance replaces it. Starting
 * also adds a Windows Firewall inbound rule for the port when no rule whose name contains KTMS
 * exists.
 */
using System.Net.Sockets;
using System.Text;
using Common.Model;
using System;
using System.Net;
using Common.Utilities;
using Newtonsoft.Json;
using NetFwTypeLib;
using Newtonsoft.Json.Linq;

namespace ServerManager.Utilities
{
    public class S3MSocket
    {
        /// <summary>
        /// Receive buffer per client, 10 × 1024 = 10240 bytes; a longer message arrives over
        /// several reads.
        /// </summary>
        private static readonly int _size = 10 * 1024;
        private static TcpListener listener = null;
        /// <summary>
        /// The message terminator, a single character with code 4, is appended to every reply and
        /// searched for in received text.
        /// </summary>
        private static string EOT = System.Convert.ToChar(4).ToString();

        /// <summary>
        /// Listens on the configured host, using customPort when it is non-empty and port
        /// otherwise; Int32.Parse throws on a non-numeric value.
        /// </summary>
        public S3MSocket(ServerConfig seConfig)
        {
            IPAddress ipAddress = IPAddress.Parse(seConfig.host);
            if (seConfig.customPort != null && seConfig.customPort != "")
                listener = new TcpListener(ipAddress, Int32.Parse(seConfig.customPort));
            else
                listener = new TcpListener(ipAddress, Int32.Parse(seConfig.port));
        }

        /// <summary>
        /// Listens on all interfaces at the given port.
        /// </summary>
        public S3MSocket(String serverport)
        {
            listener = new TcpListener(IPAddress.Any, Int32.Parse(serverport));
        }

        /// <summary>
        /// If Start throws, the listener retries once on the next port, for example 9000 becomes
        /// 9001; a second failure propagates. Either way, finally tries to open the firewall for
        /// whichever port the listener ended with.
        /// </summary>
        public void Start()
        {
            try
            {
                listener.Start();
                SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMS " + SocketManager.ktmsVersion + " Open TCP Server", "With: " + listener.LocalEndpoint.ToString()));
                listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), listener);
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Open TCP Server Failed", "With: " + ex.ToString()));
                listener = new TcpListener(((IPEndPoint)listener.LocalEndpoint).Address, ((IPEndPoint)listener.LocalEndpoint).Port + 1);
                listener.Start();
                SocketManager.threadWriteToFile.Enqueue(new EventLog("KTMS " + SocketManager.ktmsVersion + " Open TCP Server", "With: " + listener.LocalEndpoint.ToString()));
                listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), listener);
            }
            finally
            {
                OpenPort(((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "KTMS");
            }
        }

        public void Close()
        {
            listener.Stop();
        }

        /// <summary>
        /// A new accept is posted before EndAcceptSocket, so the server keeps accepting even if
        /// finishing this one throws. Each client gets its own buffer, builder and decoder, and
        /// SessionId is the remote port.
        /// </summary>
        private static void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Get the listener that handles the client request.
                TcpListener listener = ar.AsyncState as TcpListener;

                // Continue listening for connections
                listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), listener);

                // End the operation
                Socket client = listener.EndAcceptSocket(ar);

                // Create the state object for the async receive.
                Client state = new Client()
                {
                    ClientId = client.RemoteEndPoint.ToString(),
                    SessionId = ((IPEndPoint)client.RemoteEndPoint).Port.ToString(),
                    ClientIP = ((IPEndPoint)client.RemoteEndPoint).Address.ToString(),
                    Buffer = new byte[_size],
                    sb = new StringBuilder(),
                    decoder = Encoding.Unicode.GetDecoder(),
                    ClientSocket = client
                };
                // From here the reads chain: each ReceiveCallback posts the next BeginReceive
                // itself.
                client.BeginReceive(state.Buffer, 0, _size, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Completes an asynchronous send and prints the byte count; only successful replies use
        /// it.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                int bytesSent = (ar.AsyncState as Socket).EndSend(ar);
                Console.WriteLine(string.Format("{0} bytes have been sent to client", bytesSent));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void ReceiveCallback(IAsyncResult ar)
        {
            Client state = (Client)ar.AsyncState;
            Socket client = state.ClientSocket;
            try
            {
                String content = "";
                int bytesRead = client.EndReceive(ar);

                // A zero-byte read means the peer closed the connection; no further receive is
                // posted, which ends this client's chain.
                if (bytesRead == 0 && state != null)
                {
                    state = null;
                    return;
                }

                if (bytesRead > 0)
                {
                    char[] chars = new char[bytesRead];
                    // The per-client Decoder carries over a UTF-16 code unit split between two
                    // reads, so a character cut across chunks is still decoded once. bytesRead
                    // chars is enough, since each char needs at least 2 bytes.
                    content = new string(chars, 0, state.decoder.GetChars(state.Buffer, 0, bytesRead, chars, 0));
                    state.sb.Append(content);

                    // Only the new chunk is tested for EOT; without one, the text stays in sb and
                    // another read is posted.
                    if (!content.Contains(EOT))
                    {
                        client.BeginReceive(state.Buffer, 0, _size, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                    }
                    else
                    {
                        // With EOT present, everything accumulated so far becomes the message and
                        // the builder is emptied. The next read is posted before processing, so
                        // the client can send again meanwhile.
                        content = state.sb.ToString();
                        state.sb.Clear();
                        client.BeginReceive(state.Buffer, 0, _size, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                    }
                }

                // When the chunk had no EOT, content holds just that chunk and nothing is
                // processed.
                if (content.Contains(EOT))
                {
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Received from " + client.RemoteEndPoint?.ToString(), content));

                    String returnBuffer = "";
                    JObject xRequest = null;
                    try
                    {
                        // An EOT at index 0, with nothing before it, counts as incomplete data and
                        // gets the same "07" reply as text that is not valid JSON.
                        if (content.IndexOf(Convert.ToChar(4)) > 0)
                        {
                            content = content.Substring(0, content.IndexOf(Convert.ToChar(4)));
                            xRequest = JObject.Parse(content);
                        }
                        else
                        {
                            throw new Exception("NOT_EOT| Chua nhan du du lieu!");
                        }
                    }
                    catch (Exception ex)
                    {
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("S3MSocket", "Dữ liệu nhận được không đúng định dạng Json: " + ex.StackTrace));
                        returnBuffer = JsonConvert.SerializeObject(Utils.createChecksum(JObject.FromObject(new
                        {
                            apiname = "N/A",
                            timestamp = "N/A",
                            commandCode = "N/A",
                            responseCode = "07",
                            responseData = "Message khong dung dinh dang Json! " + ex.Message
                        }))) + EOT;
                        SocketManager.threadWriteToFile.Enqueue(new EventLog("Send to " + client.RemoteEndPoint?.ToString(), returnBuffer));
                        byte[] errorData = Encoding.Unicode.GetBytes(returnBuffer);
                        // Error replies are sent synchronously before returning; the next receive
                        // was already posted above.
                        client.Send(errorData, errorData.Length, SocketFlags.None);
                        return;
                    }

                    try
                    {
                        // An exception from ExecuteCommand or createChecksum gives responseCode
                        // "101" with the exception text.
                        returnBuffer = JsonConvert.SerializeObject(Utils.createChecksum(ExecuteCommand.executeCommand(xRequest))) + EOT;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        returnBuffer = JsonConvert.SerializeObject(Utils.createChecksum(JObject.FromObject(new { apiname = "N/A", timestamp = "N/A", commandCode = "N/A", responseCode = "101", responseData = "Loi trong qua trinh xu ly request! " + ex.ToString() }))) + EOT;
                        SocketManager.threadWriteToFile.Enqueue(new EventLog("Send to " + client.RemoteEndPoint?.ToString(), returnBuffer));
                        byte[] errorData = Encoding.Unicode.GetBytes(returnBuffer);
                        client.Send(errorData, errorData.Length, SocketFlags.None);
                        return;
                    }

                    byte[] byteData = Encoding.Unicode.GetBytes(returnBuffer);
                    // The success reply goes out asynchronously, and SendCallback only reports the
                    // byte count.
                    client.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), client);
                    SocketManager.threadWriteToFile.Enqueue(new EventLog("Send to " + client.RemoteEndPoint?.ToString(), returnBuffer));
                }
            }
            catch (Exception ex)
            {
                // Any failure in this read, including a lost connection, is printed, and another
                // accept is posted on the shared static listener.
                Console.WriteLine(client.RemoteEndPoint?.ToString() + ": Client mất kết nối");
                listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), listener);
            }
        }

        /// <summary>
        /// Adds the inbound rule only when no existing rule's name contains "KTMS"; COM errors are
        /// printed, not thrown.
        /// </summary>
        public static void OpenPort(String Port, String RuleName)
        {
            try
            {
                if (!(CheckExistFirewallRules("KTMS")))
                {
                    AddInboundRule(Port, RuleName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception Install: " + ex.Message + ex.StackTrace);
            }
        }

        public static void AddInboundRule(String Port, String RuleName)
        {
            // The Windows Firewall COM objects are created by ProgID: HNetCfg.FwPolicy2 for the
            // policy and HNetCfg.FWRule for the new rule.
            INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            int currentProfiles = firewallPolicy.CurrentProfileTypes;
            INetFwRule2 inboundRule = (INetFwRule2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            inboundRule.Enabled = true;
            inboundRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            inboundRule.LocalPorts = Port;
            inboundRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            inboundRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
            inboundRule.Profiles = Int32.MaxValue;
            inboundRule.Name = RuleName;
            // The rule applies to the profile types currently active in the policy, as read above.
            inboundRule.Profiles = currentProfiles;
            firewallPolicy.Rules.Add(inboundRule);
        }

        /// <summary>
        /// Substring match, so a rule named "KTMS Server" counts as existing for "KTMS". Any COM
        /// failure prints "Error" and returns false, which lets OpenPort try to add the rule.
        /// </summary>
        public static bool CheckExistFirewallRules(String RuleName)
        {
            try
            {
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                int currentProfiles = firewallPolicy.CurrentProfileTypes;
                INetFwRules rules = firewallPolicy.Rules;
                foreach (INetFwRule r in rules)
                {
                    if (r.Name.IndexOf(RuleName) != -1) return true;
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Error");
            }
            return false;
        }
    }
}
