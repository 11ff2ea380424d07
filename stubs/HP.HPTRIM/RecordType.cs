// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class RecordType : TrimObject
    {
        public string Name { get; set; }
    }
}
