// Stand-in: Service API client library (see README).

namespace HP.HPTRIM.ServiceModel
{
    public class FieldDefinition : TrimObject
    {
        public string Name { get; set; }
        public string SearchClauseName { get; set; }
        public string FieldDefinitionIsUsedByRecordTypes { get; set; }
    }
}
