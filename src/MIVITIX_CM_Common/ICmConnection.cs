/*
 * Operations on a Content Manager connection: reading records and record types by URI or query,
 * checking out and undoing it, moving documents between server and disk, setting number or date
 * custom fields and moving a record to another container. In the tests, a properties list names
 * the custom fields to read along with a record.
 */
using System;
using System.Collections.Generic;

namespace MIVITIX_CM_Common
{
    public interface ICmConnection
    {
        ICmRecord GetRecord(Int64 recordUri, List<string> properties = null);

        CmRecordType GetRecordType(Int64 recordTypeUri, List<string> properties = null);

        List<ICmRecord> GetRecords(string queryString = "", List<string> properties = null);

        List<CmRecordType> GetRecordTypes(string queryString = "", List<string> properties = null);

        string Checkout(long uri, string destDir, string comments = "", string saveCheckoutPathAs = "");

        void UndoCheckout(long uri, string comments = "");

        string DownloadDocument(Int64 id, string destDir, string comments = "");

        Int64 UploadDocument(UploadDocumentParams uploadParams);

        void UpdateCustomField(ICmRecord record, string field, long value);

        void UpdateCustomField(ICmRecord record, string field, DateTime value);

        void UpdateParentContainer(long uri, long parentUri);
    }
}
