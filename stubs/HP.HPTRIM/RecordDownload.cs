// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class RecordDownload
    {
        public string Id { get; set; }
        public DownloadType DownloadType { get; set; }
        public BaseObjectTypes TrimType { get; set; }
    }
}
