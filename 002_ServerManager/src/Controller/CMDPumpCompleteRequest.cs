using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dapper;
using System.Data.SqlClient;

using VNPTAPI.Constants;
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
