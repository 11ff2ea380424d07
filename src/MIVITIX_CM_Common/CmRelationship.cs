/*
 * A child relationship: related record's URI and relation type name.
 */
using System;

namespace MIVITIX_CM_Common
{
    public class CmRelationship
    {
        public Int64 RelatedRecordUri { get; set; }
        public string RelationType { get; set; }
    }
}
