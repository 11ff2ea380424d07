/*
 * Connects to a Content Manager Service API web endpoint and provides record search, record type
 * lookup with field definitions, checkout, document download and upload, and record updates.
 * Connect must come first: it probes up to three endpoint names on the workgroup server and wraps
 * the first client that answers a version request in the returned instance. GetRecords pages
 * through search results and converts each one through MakeCmRecord. That calls GetRecordType,
 * which calls GetFieldsByRecordType, so each record retrieved costs further requests for its type
 * and for the full field definition list. Disposing the instance disposes the client it owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using HP.HPTRIM.ServiceModel;
using HP.HPTRIM.Service.Client;
using MIVITIX_CM_Common;
using MIVITIX_Logging;

namespace WelvaVan
{
    public sealed class ContentManagerServiceApi : ICmConnection, IDisposable
    {
        /// <summary>
        /// These properties are always requested by GetRecords, and caller properties are appended
        /// to them. MakeCmRecord reads RecordType and ChildRelationships from every result without
        /// a null check, so those entries are relied on.
        /// </summary>
        private readonly List<string> _properties = new List<string>
        {
            "RecordType",
            "Title",
            "RecordNumber",
            "Extension",
            "RecordRevisionNumber",
            "IsContainer",
            "IsElectronic",
            "ChildRelationships",
            "Container"
        };

        private readonly TrimClient      _trimClient;
        private readonly ConnectParams   _connectParams;
        private          bool            _disposed;

        /// <summary>
        /// Returns the outcome, and sets serviceApi only on success; on every failure path
        /// serviceApi stays null.
        /// </summary>
        public static ConnectResponse Connect(ConnectParams connectParams, out ContentManagerServiceApi serviceApi)
        {
            using (new LogTimer("ContentManagerServiceApi-Connect"))
            {
                serviceApi = null;

                // An empty server name fails at once, before any request is made.
                if (String.IsNullOrEmpty(connectParams.WorkgroupServer))
                {
                    return new ConnectResponse(false, "Workgroup Server not specified");
                }

                var success = false;
                // This message is returned as is if every endpoint name answers "Not Found".
                var message = string.Format("Content Manager Service API not found on server '{0}'", connectParams.WorkgroupServer);

                // The names are probed in this order, and the first one that answers wins.
                var names = new List<string>
                {
                    "CMServiceAPI",
                    "HPECMServiceAPI",
                    "HPRMServiceAPI"
                };

                foreach (var name in names)
                {
                    TrimClient trimClient = null;
                    try
                    {
                        trimClient = new TrimClient(string.Format("http://{0}/{1}", connectParams.WorkgroupServer, name));

                        // Connect using current user credentials
                        if (string.IsNullOrEmpty(connectParams.UserName) || string.IsNullOrEmpty(connectParams.Password))
                        {
                            trimClient.Credentials = CredentialCache.DefaultCredentials;
                        }
                        // Connect using specified user credentials
                        else
                        {
                            // With explicit credentials, the Basic authentication header is sent
                            // on the request itself instead of after a challenge.
                            trimClient.AlwaysSendBasicAuthHeader = true;
                            trimClient.Credentials               = new NetworkCredential(connectParams.UserName, connectParams.Password);
                        }

                        // Attempt web request
                        VersionResponse versionResponse = trimClient.Get<VersionResponse>("Version");
                        // The version request is the connectivity probe; reaching this line means
                        // the endpoint answered.
                        Log.Verbose(string.Format("CM Version: {0}", versionResponse.SoftwareVersion));

                        // Ownership of the client passes to the new instance, which disposes it in
                        // Dispose.
                        serviceApi = new ContentManagerServiceApi(trimClient, connectParams);
                        
                        success = true;
                        message = "";
                        // The break stops probing the remaining names once one succeeds.
                        break;
                    }
                    catch (Exception e)
                    {
                        // The client from a failed attempt is disposed before the next name is
                        // tried.
                        if (trimClient != null)
                        {
                            trimClient.Dispose();
                        }
                        // "Not Found" means this endpoint name does not exist, so the next one is
                        // tried. Any other error ends Connect with that message and the exception.
                        if (e.Message != "Not Found")
                        {
                            return new ConnectResponse(false, e.Message, e);
                        }
                    }
                }

                // This is reached either after the success break or after every name answered "Not
                // Found", in which case success is false and the message comes from the default
                // above.
                return new ConnectResponse(success, message);
            }
        }

        private ContentManagerServiceApi(TrimClient trimClient, ConnectParams connectParams)
        {
            _trimClient    = trimClient;
            _connectParams = connectParams;
        }

        /// <summary>
        /// Looks up by URI through GetRecords and returns null when nothing matches. If several
        /// match, it logs an error but still returns the first.
        /// </summary>
        public ICmRecord GetRecord(Int64 recordUri, List<string> properties = null)
        {
            var queryString = string.Format("uri:{0}", recordUri);
            var records     = GetRecords(queryString, properties);

            if (!records.Any())
            {
                Log.Warning(string.Format("Record with URI '{0}' not found", recordUri));
                return null;
            }
            if (records.Count > 1)
            {
                Log.Error(string.Format("More than one record with URI '{0}' found?", recordUri));
            }

            return records.First();
        }

        /// <summary>
        /// Works the same way as GetRecord, but through GetRecordTypes. Each returned type includes
        /// its field definitions.
        /// </summary>
        public CmRecordType GetRecordType(Int64 recordTypeUri, List<string> properties = null)
        {
            var queryString = string.Format("uri:{0}", recordTypeUri);
            var recordTypes = GetRecordTypes(queryString, properties);

            if (!recordTypes.Any())
            {
                Log.Warning(string.Format("Record type with URI '{0}' not found", recordTypeUri));
                return null;
            }
            if (recordTypes.Count > 1)
            {
                Log.Error(string.Format("More than one record type with URI '{0}' found?", recordTypeUri));
            }

            return recordTypes.First();
        }

        /// <summary>
        /// Returns every matching record across all result pages. An empty queryString leaves q
        /// unset on the request.
        /// </summary>
        public List<ICmRecord> GetRecords(string queryString = "", List<string> properties = null)
        {
            using (new LogTimer("ContentManagerServiceApi-GetRecords"))
            {
                // Copying the list keeps the shared default list unchanged between calls.
                var propertyList = new List<string>(_properties);

                if (properties != null)
                {
                    foreach (var property in properties)
                    {
                        if (!propertyList.Contains(property))
                        {
                            propertyList.Add(property);
                        }
                    }
                }

                var searchFilter = new Records
                {
                    Properties = propertyList,
                    pageSize   = 50
                };
                if (!String.IsNullOrEmpty(queryString))
                {
                    searchFilter.q = queryString;
                }

                // The start value is 1-based. After the first page of 50, pageIndex 1 gives start
                // 51 and the next pass gives start 101.
                var pageIndex = 1;
                var response  = _trimClient.Get<RecordsResponse>(searchFilter);
                var records   = new List<ICmRecord>();

                foreach (var serviceRecord in response.Results)
                {
                    // Each conversion makes extra requests for the record's type and its field
                    // definitions.
                    records.Add(MakeCmRecord(serviceRecord));
                }

                while (response.HasMoreItems)
                {
                    searchFilter.start = (pageIndex * searchFilter.pageSize) + 1;
                    pageIndex++;

                    response = _trimClient.Get<RecordsResponse>(searchFilter);
                    foreach (var serviceRecord in response.Results)
                    {
                        records.Add(MakeCmRecord(serviceRecord));
                    }
                }

                return records;
            }
        }

        /// <summary>
        /// Makes a single request and converts the types in that response. When no properties are
        /// given, only RecordTypeName is requested.
        /// </summary>
        public List<CmRecordType> GetRecordTypes(string queryString = "", List<string> properties = null)
        {
            using (new LogTimer("ContentManagerServiceApi-GetRecordTypes"))
            {
                if (properties == null)
                {
                    properties = new List<string> { "RecordTypeName" };
                }

                var searchFilter = new RecordTypes
                {
                    Properties = properties
                };

                if (!String.IsNullOrEmpty(queryString))
                {
                    searchFilter.q = queryString;
                }

                RecordTypesResponse response    = _trimClient.Get<RecordTypesResponse>(searchFilter);
                List<CmRecordType>  recordTypes = new List<CmRecordType>();

                foreach (RecordType type in response.Results)
                {
                    // Each conversion fetches the field definitions used by that type.
                    recordTypes.Add(MakeCmRecordType(type));
                }

                Log.Verbose(string.Format("ContentManagerServiceApi - Found {0} record types", recordTypes.Count));

                return recordTypes;
            }
        }

        /// <summary>
        /// Posts a Record carrying only the Uri and a Checkout instruction. The response is not
        /// read, and the method returns null rather than a path.
        /// </summary>
        public string Checkout(long uri, string destDir, string comments = "", string saveCheckoutPathAs = "")
        {
            using (new LogTimer("ContentManagerServiceApi-Checkout"))
            {
                var record = new Record
                {
                    Uri = uri,
                    Checkout = new Checkout
                        {
                            Comments = comments,
                            SaveCheckoutPathAs = saveCheckoutPathAs
                        }
                };
                _trimClient.Post<RecordsResponse>(record);

                return null;
            }
        }

        /// <summary>
        /// Posts only the Uri with an UndoCheckout instruction, and ignores the response.
        /// </summary>
        public void UndoCheckout(long uri, string comments = "")
        {
            using (new LogTimer("ContentManagerServiceApi-UndoCheckout"))
            {
                var record = new Record
                    {
                        Uri = uri,
                        UndoCheckout = new UndoCheckout
                            {
                                Comments = comments
                            }
                    };
                _trimClient.Post<RecordsResponse>(record);
            }
        }

        /// <summary>
        /// The comments are only logged. The id is sent as a string, and GetDocument's result for
        /// destDir is returned unchanged.
        /// </summary>
        public string DownloadDocument(Int64 id, string destDir, string comments = "")
        {
            using (new LogTimer("ContentManagerServiceApi-DownloadDocument"))
            {
                if (!string.IsNullOrEmpty(comments))
                    Log.Verbose(string.Format("ContentManagerServiceApi-DownloadDocument: {0}", comments));

                var record = new RecordDownload
                    {
                        Id           = id.ToString(),
                        DownloadType = DownloadType.Download,
                        TrimType     = BaseObjectTypes.Record
                    };

                return _trimClient.GetDocument(record, destDir);
            }
        }

        /// <summary>
        /// Builds an upload Record, which either targets an existing Uri or is a new record of a
        /// given type. Optional values are set only when supplied. The file is posted together with
        /// the Record, and the new or updated record's Uri is returned, or -1 when the response
        /// holds no result.
        /// </summary>
        public Int64 UploadDocument(UploadDocumentParams uploadParams)
        {
            using (new LogTimer("ContentManagerServiceApi-UploadDocument"))
            {
                Record record = GetRecord(uploadParams);

                if (!string.IsNullOrEmpty(uploadParams.Title))
                {
                    record.Title = uploadParams.Title;
                }

                // Each Key is the related record's Uri, and each Value is parsed as a
                // RecordRelationshipType name. Enum.TryParse here is case-sensitive and also
                // accepts numeric strings. Entries that fail to parse are logged and skipped.
                if (uploadParams.ChildRelationships != null && uploadParams.ChildRelationships.Any())
                {
                    foreach (var relationship in uploadParams.ChildRelationships)
                    {
                        var recordRef = new RecordRef
                        {
                            Uri = relationship.Key
                        };
                        RecordRelationshipType recordRelType;
                        if (!Enum.TryParse(relationship.Value, out recordRelType))
                        {
                            Log.Error(string.Format("Failed to convert '{0}' to RecordRelationshipType enum value", relationship.Value));
                            continue;
                        }

                        var recordRel = new RecordRelationship
                            {
                                RelationType = recordRelType,
                                RelatedRecord = recordRef
                            };

                        // The list is created lazily, so an upload without valid relationships
                        // sends none.
                        if (record.ChildRelationships == null)
                        {
                            record.ChildRelationships = new List<RecordRelationship>();
                        }
                        record.ChildRelationships.Add(recordRel);
                    }
                }

                // A ContainerUri of zero means no container is set.
                if (uploadParams.ContainerUri != 0)
                {
                    record.Container = new RecordRef
                    {
                        Uri = uploadParams.ContainerUri
                    };
                }

                if (uploadParams.MakeNewRevision)
                {
                    record.makeNewRevision = uploadParams.MakeNewRevision;
                }

                if (uploadParams.KeepBookedOut)
                {
                    record.keepBookedOut = true;
                }

                if (!String.IsNullOrEmpty(uploadParams.Comments))
                {
                    record.comments = uploadParams.Comments;
                }

                // Do the upload
                var fileInfo = new FileInfo(uploadParams.FilePath);
                RecordsResponse response = _trimClient.PostFileWithRequest<RecordsResponse>(fileInfo, record);

                // Should be only one result
                if (response.TotalResults == 0)
                {
                    Log.Error("Unexpected: PostFileWithRequest didn't throw an exception but returned 0 results");
                    return -1;
                }
                // With more than one result, a warning is logged and the first result's Uri is
                // still returned.
                if (response.TotalResults != 1)
                {
                    Log.Warning("Unexpected: PostFileWithRequest returned more than 1 result");
                }

                Record uploadedRecord = response.Results.First();
                return uploadedRecord.Uri;
            }
        }

        /// <summary>
        /// Sets the field on the wrapped Record and posts that whole Record back. The record must
        /// come from this class, otherwise an ArgumentException is thrown.
        /// </summary>
        public void UpdateCustomField(ICmRecord record, string field, long value)
        {
            using (new LogTimer("ContentManagerServiceApi-UpdateCustomField-Long"))
            {
                var cmRecord = CastToServiceApiRecord(record);

                cmRecord.Record.SetCustomField(field, value);

                _trimClient.Post<RecordsResponse>(cmRecord.Record);
            }
        }

        /// <summary>
        /// This DateTime overload follows the same steps as the long overload.
        /// </summary>
        public void UpdateCustomField(ICmRecord record, string field, DateTime value)
        {
            using (new LogTimer("ContentManagerServiceApi-UpdateCustomField-DateTime"))
            {
                var cmRecord = CastToServiceApiRecord(record);

                cmRecord.Record.SetCustomField(field, value);

                _trimClient.Post<RecordsResponse>(cmRecord.Record);
            }
        }

        /// <summary>
        /// Moves a record into another container by posting only its Uri and the new Container
        /// reference.
        /// </summary>
        public void UpdateParentContainer(long uri, long parentUri)
        {
            using (new LogTimer("ContentManagerServiceApi-UpdateParentContainer"))
            {
                var toUpdate = new Record
                {
                    Uri = uri,
                    Container = new RecordRef
                        {
                            Uri = parentUri
                        }
                };
                _trimClient.Post<RecordsResponse>(toUpdate);
            }
        }

        /// <summary>
        /// Names the server so logs can tell which connection and access method were used.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Server '{0}' (Service API)", _connectParams.WorkgroupServer);
        }

        /// <summary>
        /// A non-zero Uri means an existing record is being updated. Zero means a new record of
        /// RecordTypeUri is created.
        /// </summary>
        private Record GetRecord(UploadDocumentParams uploadParams)
        {
            if (uploadParams.Uri != 0)
            {
                // Call to update an existing record
                return new Record
                {
                    Uri = uploadParams.Uri
                };
            }

            // Call to create a new record
            var recordTypeRef = new RecordTypeRef
            {
                Uri = uploadParams.RecordTypeUri
            };
            return new Record
            {
                RecordType = recordTypeRef
            };
        }

        /// <summary>
        /// Copies the scalar values, then resolves the record type with a separate request. The
        /// container is reduced to its Uri, and the child relationships are converted one by one.
        /// </summary>
        private ICmRecord MakeCmRecord(Record record)
        {
            using (new LogTimer("ContentManagerServiceApi-MakeCmRecord"))
            {
                var cmRecord = new CmServiceApiRecord(_trimClient, record)
                {
                    Uri            = record.Uri,
                    Title          = record.Title,
                    Number         = record.Number,
                    Extension      = record.Extension,
                    IsContainer    = record.IsContainer,
                    IsElectronic   = record.IsElectronic,
                    RevisionNumber = record.RevisionNumber,
                };

                // GetRecordType returns null when the type is not found, so RecordType may be null
                // here.
                CmRecordType recordType = GetRecordType(record.RecordType.Uri);
                cmRecord.RecordType = recordType;

                if (record.Container != null)
                {
                    cmRecord.Container = new CmContainer
                    {
                        Uri = record.Container.Uri
                    };
                }

                foreach (RecordRelationship relationship in record.ChildRelationships)
                {
                    cmRecord.ChildRelationships.Add(MakeCmRelationship(relationship));
                }

                return cmRecord;
            }
        }

        /// <summary>
        /// RelationType is turned into its enum name, so it round-trips with the Enum.TryParse in
        /// UploadDocument.
        /// </summary>
        private CmRelationship MakeCmRelationship(RecordRelationship relationship)
        {
            return new CmRelationship
            {
                RelatedRecordUri = relationship.RelatedRecord.Uri,
                RelationType = relationship.RelationType.Value.ToString()
            };
        }

        /// <summary>
        /// Builds the type from its Uri and Name, and adds the field definitions whose usage list
        /// names this type.
        /// </summary>
        private CmRecordType MakeCmRecordType(RecordType recordType)
        {
            var cmRecordType = new CmRecordType
                                   {
                                       Uri  = recordType.Uri,
                                       Name = recordType.Name
                                   };

            foreach (var fieldDef in GetFieldsByRecordType(recordType.Name))
            {
                cmRecordType.AdditionalFields.Add(fieldDef);
            }

            return cmRecordType;
        }

        /// <summary>
        /// Fetches every field definition in name order, in pages of 100, and keeps those whose
        /// FieldDefinitionIsUsedByRecordTypes list contains recordType.
        /// </summary>
        private List<CmFieldDef> GetFieldsByRecordType(string recordType)
        {
            var searchFilter = new FieldDefinitions
            {
                q = "all",
                sortBy = new[] { "Name" },
                Properties = new PropertyList("Name", "SearchClauseName", "FieldDefinitionIsUsedByRecordTypes"),
                pageSize = 100
            };
            FieldDefinitionsResponse response = _trimClient.Get<FieldDefinitionsResponse>(searchFilter);
            var results = response.Results.ToList();

            while (response.HasMoreItems)
            {
                // The next page starts after the items already read. For example, after 100
                // results start is 101.
                searchFilter.start = results.Count + 1;
                response = _trimClient.Get<FieldDefinitionsResponse>(searchFilter);
                results.AddRange(response.Results);
            }

            var fieldDefs = new List<CmFieldDef>();
            foreach (var result in results)
            {
                // The value is a comma-separated list of record type names. For example,
                // "Document, Folder" splits into "Document" and " Folder", and for recordType
                // "Folder" the trimmed second entry matches exactly, case included, so the
                // definition is added.
                if (result.GetPropertyOrFieldValue("FieldDefinitionIsUsedByRecordTypes").ToString().Length > 0)
                {
                    var usedByRecordType = result.GetPropertyOrFieldValue("FieldDefinitionIsUsedByRecordTypes").ToString();
                    var usedByRecordTypeSplit = usedByRecordType.Split(',');

                    for (var i = 0; i < usedByRecordTypeSplit.Count(); i++)
                    {
                        if (usedByRecordTypeSplit[i].Trim() == recordType)
                        {
                            var cmFieldDef = new CmFieldDef
                                {
                                    Uri               = result.Uri,
                                    Name              = result.Name.ToString(),
                                    SearchClauseName  = result.SearchClauseName.ToString(),
                                };
                            fieldDefs.Add(cmFieldDef);
                        }
                    }
                }
            }

            return fieldDefs;
        }

        /// <summary>
        /// Throws ArgumentException for any other ICmRecord implementation, and also for null,
        /// because the is check is false for null.
        /// </summary>
        private CmServiceApiRecord CastToServiceApiRecord(ICmRecord record)
        {
            var cmRecord = record as CmServiceApiRecord;
            if (!(record is CmServiceApiRecord))
            {
                Log.Error("Record isn't an Content Manager Service API record");
                throw new ArgumentException("Record isn't an Content Manager Service API record", "record");
            }

            return cmRecord;
        }

        #region IDisposable methods

        /// <summary>
        /// SuppressFinalize skips the finalizer because cleanup has already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so the managed client is not touched during finalization.
        /// </summary>
        ~ContentManagerServiceApi()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first one.
            if (_disposed)
            {
                return;
            }

            // The client is disposed only on an explicit Dispose, because during finalization
            // other managed objects may already have been finalized.
            if (disposing)
            {
                _trimClient.Dispose();
            }

            _disposed = true;
        }

        #endregion
    }
}
