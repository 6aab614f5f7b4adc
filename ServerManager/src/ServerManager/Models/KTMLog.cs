/*
 * An empty class: it declares no members and carries no data.
 */
namespace ServerManager.Models
{
    public class KTMLog
    {
    }
}
