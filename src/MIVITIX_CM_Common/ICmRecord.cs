/*
 * Read-only view of a record; GetFieldValueLong gives a custom field by its search clause name, or
 * null, as the tests show for an unset field and for a date field.
 */
using System;
using System.Collections.Generic;

namespace MIVITIX_CM_Common
{
    public interface ICmRecord
    {
        Int64 Uri { get; }
        string Title { get; }
        string Number { get; }
        string Extension { get; }
        bool IsContainer { get; }
        bool IsElectronic { get; }
        int RevisionNumber { get; }
        CmRecordType RecordType { get; }
        CmContainer Container { get; }
        List<CmRelationship> ChildRelationships { get; }

        Int64? GetFieldValueLong(string fieldSearchClauseName);
    }
}
