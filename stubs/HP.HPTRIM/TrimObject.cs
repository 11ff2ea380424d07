// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class TrimObject
    {
        public long Uri { get; set; }

        public object GetPropertyOrFieldValue(string name)
        {
            var property = GetType().GetProperty(name);
            return property == null ? null : property.GetValue(this);
        }
    }
}
