using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

using ServerManager.Models;
using System.Dynamic;
using Common.Utilities;
using VNPTAPI.Model;

namespace ServerManager.Controller
{
    public partial class CMDPumpCompleteRequest
    {
    }
}
