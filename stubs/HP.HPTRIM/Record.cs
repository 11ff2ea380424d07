// Stand-in: Service API client library (see README).
using System;
using System.Collections.Generic;

namespace HP.HPTRIM.ServiceModel
{
    public class Record : TrimObject
    {
        public string Title { get; set; }
        public string Number { get; set; }
        public string Extension { get; set; }
        public int RevisionNumber { get; set; }
        public bool IsElectronic { get; set; }
        public bool IsContainer { get; set; }
        public RecordTypeRef RecordType { get; set; }
        public RecordRef Container { get; set; }
        public List<RecordRelationship> ChildRelationships { get; set; }
        public Dictionary<string, object> Fields { get; set; }
        public Checkout Checkout { get; set; }
        public UndoCheckout UndoCheckout { get; set; }
        public bool makeNewRevision { get; set; }
        public bool keepBookedOut { get; set; }
        public string comments { get; set; }

        public void SetCustomField(string name, long value)
        {
            SetField(name, new TrimProperty<long> { Value = value });
        }

        public void SetCustomField(string name, DateTime value)
        {
            SetField(name, new TrimProperty<DateTime> { Value = value });
        }

        private void SetField(string name, object value)
        {
            if (Fields == null)
            {
                Fields = new Dictionary<string, object>();
            }
            Fields[name] = value;
        }
    }
}
