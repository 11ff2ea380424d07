// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class RecordRelationship
    {
        public RecordRelationshipType? RelationType { get; set; }
        public RecordRef RelatedRecord { get; set; }
    }
}
