/*
 * Turns an incoming JSON request into a BRITETORIdRequest and asks Utils.getPLXIDNew, in "getplx"
 * mode, for a response. It stores that response in two shared SocketManager dictionaries and
 * returns it as JSON. Any exception becomes a JSON reply with status "09" and the exception
 * message, and is queued for the file log.
 */
using Common.Utilities;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;

namespace ServerManager.Controller
{
    public class CMDGetBRITETORIdRequest
    {
        public static JObject responsePLXIDRequest(JObject request)
        {
            JObject result = new JObject();
            try
            {
                BRITETORIdRequest britetor_idrequest = request.ToObject<BRITETORIdRequest>();

                try
                {
                    BRITETORIdResponse britetor_idresponse = Utils.getPLXIDNew(britetor_idrequest, "getplx");
                    if (!string.IsNullOrEmpty(britetor_idresponse.voucherid ))
                    {
                        // Only responses with a voucherid are cached here, keyed by plxid followed
                        // directly by licenseid, so one plxid can hold separate entries per
                        // license; an existing entry is replaced.
                        SocketManager.CCDPLXID.AddOrUpdate(britetor_idresponse.plxid + britetor_idrequest.licenseid, key => britetor_idresponse, (key, value) => britetor_idresponse);
                        Console.WriteLine(SocketManager.CCDPLXID.ToString());
                    }
                    if (!string.IsNullOrEmpty(britetor_idresponse.balanceStatus))
                    {
                        // Keyed by plxid alone and written only when balanceStatus is present;
                        // later responses overwrite the stored info.
                        SocketManager.CCD_PLXID_INFO.AddOrUpdate(britetor_idresponse.plxid, key => britetor_idresponse.ToPLXIDInfo(), (key, value) => britetor_idresponse.ToPLXIDInfo());
                        Console.WriteLine(SocketManager.CCD_PLXID_INFO.ToString());
                    }
             
                    result = JObject.FromObject(britetor_idresponse);
                }
                catch (Exception ex)
                {
                    // The request was parsed by this point, so the error reply can echo its
                    // apiname and requestid.
                    result = JObject.FromObject(new
                    {
                        apiname = britetor_idrequest.apiname,
                        requestid = britetor_idrequest.requestid,
                        responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        status = "09",
                        content = string.Format("Lỗi hệ thống: {0}.", ex.Message)
                    });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDGetBRITETORIdRequest", "Lỗi trong quá trình xử lý " + ex.ToString()));
                }
            }
            catch (Exception ex)
            {
                // Reached when ToObject fails, so no request fields exist and fixed placeholders
                // are used.
                result = JObject.FromObject(new
                {
                    apiname = "britetor_getplxidrequest",
                    requestid = "N/A",
                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                    status = "09",
                    content = string.Format("Lỗi hệ thống: {0}.", ex.Message)
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDGetBRITETORIdRequest", "Lỗi trong quá trình xử lý " + ex.ToString()));
            }
            return result;
        }
    }
}
