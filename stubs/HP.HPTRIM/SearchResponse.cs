// Stand-in: Service API client library (see README).
using System.Collections.Generic;

namespace HP.HPTRIM.ServiceModel
{
    public class SearchResponse<T>
    {
        public List<T> Results { get; set; } = new List<T>();
        public int TotalResults { get; set; }
        public bool HasMoreItems { get; set; }
    }
}
