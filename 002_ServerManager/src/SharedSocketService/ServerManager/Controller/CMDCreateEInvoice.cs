using BOSB;
using BOSL;
using Common.Utilities;
using Common.VNPTEPayment.Implemention;
using Common.VNPTEpayment.Interface;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using VNPT.ESHD.Api.Loader;
using VNPT.ESHD.Model;
using VNPT.ESHD.Services;
using VNPT.ESHD.XML;
using VNPT.HSM.VNCA;
using Data = BOSB.Data;
using BOSL.Models;
using VNPTAPI;
using System.Runtime.CompilerServices;

namespace ServerManager.Controller
{
    public partial class CMDCreateEInvoice
    {
    }
}
