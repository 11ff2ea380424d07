/*
 * Wraps one Content Manager service record and reads whole-number field values from it, going back
 * to the server when the record already loaded does not hold the field. GetFieldValueLong first
 * reads the loaded Record's Fields. If that gives null, GetRecord queries by this record's Uri for
 * just that one property, and the value is read from the first result. The fetched record is not
 * kept, so every such miss costs a new request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HP.HPTRIM.ServiceModel;
using HP.HPTRIM.Service.Client;
using MIVITIX_CM_Common;

namespace WelvaVan
{
    public class CmServiceApiRecord : CmRecordBaseX, ICmRecord
    {
        /// <summary>
        /// This is the client of the connection that built this record, and it is used only for
        /// fallback lookups.
        /// </summary>
        private readonly TrimClient _trimClient;

        public CmServiceApiRecord(TrimClient client, Record record)
        {
            _trimClient = client;
            Record      = record;
        }

        public Record Record { get; private set; }

        public Int64? GetFieldValueLong(string fieldSearchClauseName)
        {
            var value = GetValueLong(Record, fieldSearchClauseName);
            if (value != null)
            {
                return value;
            }

            // The fallback covers properties that were not requested when the record was first
            // loaded.
            var record = GetRecord(fieldSearchClauseName);
            return GetValueLong(record, fieldSearchClauseName);
        }

        private Int64? GetValueLong(Record record, string fieldSearchClauseName)
        {
            if (record.Fields == null)
            {
                return null;
            }

            if (!record.Fields.ContainsKey(fieldSearchClauseName))
            {
                return null;
            }
            var field = record.Fields[fieldSearchClauseName];
            // Int32 properties are tried first, then Int64. Any other property type gives null,
            // and an int value is widened to long.
            var tp    = field as TrimProperty<int>;
            if (tp == null)
            {
                var tpLong = field as TrimProperty<long>;
                return tpLong == null ? null : tpLong.Value;
            }
            return tp.Value;
        }

        private Record GetRecord(string fieldSearchClauseName)
        {
            var search = new Records
            {
                q          = string.Format("uri:{0}", Record.Uri),
                Properties = new List<string> { fieldSearchClauseName },
                pageSize   = 1
            };

            RecordsResponse response = _trimClient.Get<RecordsResponse>(search);

            // First() throws if the query returns no record.
            return response.Results.First();
        }
    }
}
