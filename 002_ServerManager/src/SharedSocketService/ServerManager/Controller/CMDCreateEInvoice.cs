using BOSL;
using Common.Utilities;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using VNPTAPI;
using System.Runtime.CompilerServices;

namespace ServerManager.Controller
{
    public partial class CMDCreateEInvoice
    {
    }
}
