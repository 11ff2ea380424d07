/*
 * Settable counterpart of ICmRecord's properties, so a subclass that also implements ICmRecord
 * need add only GetFieldValueLong; ChildRelationships starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace MIVITIX_CM_Common
{
    public abstract class CmRecordBaseX
    {
        public Int64 Uri { get; set; }
        public string Title { get; set; }
        public string Number { get; set; }
        public string Extension { get; set; }
        public bool IsContainer { get; set; }
        public bool IsElectronic { get; set; }
        public int RevisionNumber { get; set; }
        public CmRecordType RecordType { get; set; }
        public CmContainer Container { get; set; }
        public List<CmRelationship> ChildRelationships { get; set; } = new List<CmRelationship>();
    }
}
