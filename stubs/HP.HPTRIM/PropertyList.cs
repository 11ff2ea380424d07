// Stand-in: Service API client library (see README).
using System.Collections.Generic;

namespace HP.HPTRIM.ServiceModel
{
    public class PropertyList : List<string>
    {
        public PropertyList(params string[] properties) : base(properties)
        {
        }

        public PropertyList()
        {
        }
    }
}
