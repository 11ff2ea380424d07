// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class Checkout
    {
        public string Comments { get; set; }
        public string SaveCheckoutPathAs { get; set; }
    }
}
