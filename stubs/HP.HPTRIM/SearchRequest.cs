// Stand-in: Service API client library (see README).
using System.Collections.Generic;

namespace HP.HPTRIM.ServiceModel
{
    public class SearchRequest
    {
        public string q { get; set; }
        public List<string> Properties { get; set; }
        public string[] sortBy { get; set; }
        public int pageSize { get; set; }
        public int start { get; set; }
    }
}
