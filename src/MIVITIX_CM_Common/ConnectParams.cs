/*
 * Server and optional credentials given to ContentManagerServiceApi.Connect.
 */
namespace MIVITIX_CM_Common
{
    public class ConnectParams
    {
        public string WorkgroupServer { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
