/*
 * A record type with the additional fields it uses; AdditionalFields starts empty.
 */
using System;
using System.Collections.Generic;

namespace MIVITIX_CM_Common
{
    public class CmRecordType
    {
        public Int64 Uri { get; set; }
        public string Name { get; set; }
        public List<CmFieldDef> AdditionalFields { get; set; } = new List<CmFieldDef>();
    }
}
