/*
 * One upload: Uri 0 makes a new record of RecordTypeUri, while an existing record's Uri puts the
 * file onto that record; MakeNewRevision and KeepBookedOut control revision and checkout.
 */
using System;
using System.Collections.Generic;

namespace MIVITIX_CM_Common
{
    public class UploadDocumentParams
    {
        public Int64 Uri { get; set; }
        public Int64 RecordTypeUri { get; set; }
        public Int64 ContainerUri { get; set; }
        public string Title { get; set; }
        public string Comments { get; set; }
        public string FilePath { get; set; }
        public bool MakeNewRevision { get; set; }
        public bool KeepBookedOut { get; set; }

        // Related record's URI to a RecordRelationshipType name
        public Dictionary<Int64, string> ChildRelationships { get; set; }
    }
}
