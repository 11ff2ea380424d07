// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class TrimProperty<T>
    {
        public T Value { get; set; }
    }
}
