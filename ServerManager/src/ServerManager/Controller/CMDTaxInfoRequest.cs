/*
 * Handles a tax-number lookup. The incoming JSON is mapped to a request model, the model's type
 * and value are set from the "taxnumber" field, and the model is passed to Utils.getPLXIDNew with
 * "gettax", whose result becomes the JSON response. Any exception instead yields an error object
 * with errorcode "01" and queues an ErrorLog on SocketManager.threadWriteToFile.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Common.Utilities;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using VNPTAPI;

namespace ServerManager.Controller
{
    public class CMDTaxInfoRequest
    {
        public static JObject responseTaxInfoRequest(JObject request)
        {
            JObject response = new JObject();
            try
            {
                BRITETORIdRequest requestModel = request.ToObject<BRITETORIdRequest>();
                requestModel.type = "1";
                // A missing "taxnumber" key makes the indexer return null, so ToString throws and
                // the outer catch answers.
                requestModel.value = request["taxnumber"].ToString();
                try
                {
                    response = JObject.FromObject(Utils.getPLXIDNew(requestModel, "gettax"));
                }
                catch (Exception ex)
                {
                    // The model was built by this point, so the error reply can echo its apiname
                    // and requestid.
                    response = JObject.FromObject(new
                    {
                        apiname = requestModel.apiname,
                        requestid = requestModel.requestid,
                        timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                        errorcode = "01",
                        message = "Lỗi CMDTaxInfoRequest: " + ex.ToString()
                    });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDTaxInfoRequest", "Lỗi trong quá trình xử lý " + ex.ToString()));
                }
            }
            catch (Exception ex)
            {
                // The model may not exist here, so fixed fallback values stand in for apiname and
                // requestid.
                response = JObject.FromObject(new
                {
                    apiname = "egas_taxinforequest",
                    requestid = "N/A",
                    timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"),
                    errorcode = "01",
                    message = "Lỗi CMDTaxInfoRequest: " + ex.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDTaxInfoRequest", "Lỗi trong quá trình xử lý " + ex.ToString()));
            }
            return response;
        }
    }
}
