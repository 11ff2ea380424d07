// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class VersionResponse
    {
        public string SoftwareVersion { get; set; }
    }
}
