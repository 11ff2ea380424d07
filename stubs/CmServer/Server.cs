// Stand-in for the Content Manager server, which is not rebuilt (see README): it answers the TrimClient of
// stubs/HP.HPTRIM on http://localhost:PORT/NAME/, holding two record types and two field definitions made at
// its start, and in memory the records and documents it is sent. It takes any credentials, or none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using HP.HPTRIM.Service.Client;
using HP.HPTRIM.ServiceModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CmServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener             _listener    = new HttpListener();
        private readonly List<RecordType>         _recordTypes = new List<RecordType>();
        private readonly List<FieldDefinition>    _fields      = new List<FieldDefinition>();
        private readonly Dictionary<string, Type> _fieldTypes  = new Dictionary<string, Type>();
        private readonly List<Record>             _records     = new List<Record>();
        private readonly Dictionary<long, byte[]> _documents   = new Dictionary<long, byte[]>();
        private readonly Dictionary<long, string> _fileNames   = new Dictionary<long, string>();

        public Server(int port, string name = "CMServiceAPI")
        {
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/{1}/", port, name));
            _recordTypes.Add(new RecordType { Uri = 1, Name = "Document" });
            _recordTypes.Add(new RecordType { Uri = 2, Name = "Folder" });
            AddField("Review Date", "ReviewDate", typeof(DateTime), "Document,Folder");
            AddField("Reference Number", "ReferenceNumber", typeof(int), "Document");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public void AddField(string name, string searchClauseName, Type type, string usedBy)
        {
            _fields.Add(new FieldDefinition { Uri = _fields.Count + 1, Name = name, SearchClauseName = searchClauseName, FieldDefinitionIsUsedByRecordTypes = usedBy });
            _fieldTypes[searchClauseName] = type;
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    Answer(_listener.GetContext());
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                switch (context.Request.HttpMethod + " " + context.Request.Url.Segments.Last())
                {
                    case "GET Version":
                        Write(response, new VersionResponse { SoftwareVersion = typeof(Server).Assembly.GetName().Version.ToString() });
                        break;
                    case "GET Records":
                        var search  = Read<Records>(body);
                        var records = Search<Record, RecordsResponse>(search, _records);
                        records.Results = records.Results.Select(r => Show(r, search.Properties)).ToList();
                        Write(response, records);
                        break;
                    case "GET RecordTypes":
                        Write(response, Search<RecordType, RecordTypesResponse>(Read<RecordTypes>(body), _recordTypes));
                        break;
                    case "GET FieldDefinitions":
                        Write(response, Search<FieldDefinition, FieldDefinitionsResponse>(Read<FieldDefinitions>(body), _fields));
                        break;
                    case "POST Record":
                        Write(response, Update(Read<Record>(body)));
                        break;
                    case "PUT Record":
                        var upload = JObject.Parse(body);
                        var sent   = upload["Request"].ToObject<Record>(JsonSerializer.Create(TrimClient.JsonSettings));
                        Write(response, Upload(sent, (string)upload["FileName"], upload["File"].ToObject<byte[]>()));
                        break;
                    case "GET RecordDownload":
                        var uri = Find(long.Parse(Read<RecordDownload>(body).Id)).Uri;
                        if (!_documents.ContainsKey(uri))
                        {
                            throw new ArgumentException(string.Format("Record {0} has no document", uri));
                        }
                        response.AddHeader("Content-Disposition", new ContentDispositionHeaderValue("attachment") { FileNameStar = _fileNames[uri] }.ToString());
                        Write(response, _documents[uri]);
                        break;
                    default:
                        throw new ArgumentException("Unsupported request");
                }
            }
            catch (Exception e)
            {
                response.StatusCode        = 400;
                response.StatusDescription = e.Message;
            }
            response.Close();
        }

        private static T Read<T>(string body)
        {
            return JsonConvert.DeserializeObject<T>(body, TrimClient.JsonSettings);
        }

        private static void Write(HttpListenerResponse response, object answer)
        {
            response.ContentType = "application/json";
            Write(response, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, TrimClient.JsonSettings)));
        }

        private static void Write(HttpListenerResponse response, byte[] bytes)
        {
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // q is "uri:N", "all" or none; ordered by sortBy; a page of pageSize from the 1-based start
        private static TResponse Search<T, TResponse>(SearchRequest search, IEnumerable<T> items)
            where T : TrimObject
            where TResponse : SearchResponse<T>, new()
        {
            // Only these forms of q are understood here, and any other query is rejected, whereas
            // Content Manager accepts its full search-clause language, such as title or number
            // searches.
            if (!String.IsNullOrEmpty(search.q) && search.q != "all")
            {
                if (!search.q.StartsWith("uri:"))
                {
                    throw new ArgumentException(string.Format("Unsupported query '{0}'", search.q));
                }
                items = items.Where(i => i.Uri == long.Parse(search.q.Substring(4)));
            }
            foreach (var name in (search.sortBy ?? new string[0]).Reverse())
            {
                items = items.OrderBy(i => i.GetPropertyOrFieldValue(name));
            }

            var all      = items.ToList();
            var first    = Math.Max(search.start, 1) - 1;
            var size     = search.pageSize > 0 ? search.pageSize : all.Count;
            var response = new TResponse { TotalResults = all.Count, HasMoreItems = first + size < all.Count };
            response.Results.AddRange(all.Skip(first).Take(size));
            return response;
        }

        private Record Find(long uri)
        {
            return _records.FirstOrDefault(r => r.Uri == uri) ?? throw new ArgumentException(string.Format("No record with URI {0}", uri));
        }

        // The record with all its properties; of its custom fields, those named in properties
        private Record Show(Record record, List<string> properties)
        {
            return new Record
            {
                Uri                = record.Uri,
                Title              = record.Title,
                Number             = record.Number,
                Extension          = record.Extension,
                RevisionNumber     = record.RevisionNumber,
                IsElectronic       = _documents.ContainsKey(record.Uri),
                IsContainer        = _records.Any(r => r.Container != null && r.Container.Uri == record.Uri),
                RecordType         = record.RecordType,
                Container          = record.Container,
                ChildRelationships = record.ChildRelationships,
                Fields             = record.Fields.Where(f => properties != null && properties.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value)
            };
        }

        private RecordsResponse Answer(Record record)
        {
            var response = new RecordsResponse { TotalResults = 1 };
            response.Results.Add(Show(record, record.Fields.Keys.ToList()));
            return response;
        }

        private RecordsResponse Update(Record sent)
        {
            var record = Find(sent.Uri);
            if ((sent.Checkout != null && record.Checkout != null) || (sent.UndoCheckout != null && record.Checkout == null))
            {
                throw new ArgumentException(string.Format("Record {0} is {1} checked out", record.Uri, record.Checkout == null ? "not" : "already"));
            }

            Apply(record, sent);
            record.Checkout = sent.UndoCheckout != null ? null : sent.Checkout ?? record.Checkout;
            return Answer(record);
        }

        // Uri 0 makes a new record of its RecordType; else the file goes onto that record
        private RecordsResponse Upload(Record sent, string fileName, byte[] document)
        {
            var record = sent.Uri != 0 ? Find(sent.Uri) : new Record
            {
                Uri                = _records.Count + 1,
                Number             = string.Format("REC/{0:D6}", _records.Count + 1),
                RecordType         = new RecordTypeRef { Uri = _recordTypes.Single(t => t.Uri == sent.RecordType.Uri).Uri },
                ChildRelationships = new List<RecordRelationship>(),
                Fields             = new Dictionary<string, object>()
            };

            Apply(record, sent);
            if (sent.Uri == 0 || sent.makeNewRevision)
            {
                record.RevisionNumber++;
            }
            if (sent.Uri == 0)
            {
                _records.Add(record);
            }
            _documents[record.Uri] = document;
            _fileNames[record.Uri] = fileName;
            record.Extension       = Path.GetExtension(fileName).TrimStart('.');
            record.comments        = sent.comments;
            record.Checkout        = sent.keepBookedOut ? new Checkout { Comments = sent.comments } : null;
            return Answer(record);
        }

        // Title, Container, ChildRelationships (added where not already there) and Fields, none set where one fails
        private void Apply(Record record, Record sent)
        {
            var fields    = (sent.Fields ?? new Dictionary<string, object>()).ToDictionary(f => f.Key, f => FieldValue(f.Key, f.Value));
            var container = sent.Container == null ? record.Container : new RecordRef { Uri = Find(sent.Container.Uri).Uri };

            record.Container = container;
            if (!String.IsNullOrEmpty(sent.Title))
            {
                record.Title = sent.Title;
            }
            foreach (var relationship in sent.ChildRelationships ?? new List<RecordRelationship>())
            {
                if (!record.ChildRelationships.Any(r => r.RelatedRecord.Uri == relationship.RelatedRecord.Uri && r.RelationType == relationship.RelationType))
                {
                    record.ChildRelationships.Add(relationship);
                }
            }
            foreach (var field in fields)
            {
                record.Fields[field.Key] = field.Value;
            }
        }

        // A Number field holds a 32-bit integer, as Content Manager's do
        private object FieldValue(string name, object sent)
        {
            var value = Convert.ChangeType(((dynamic)sent).Value, _fieldTypes[name]);
            if (value is int)
            {
                return new TrimProperty<int> { Value = (int)value };
            }
            return new TrimProperty<DateTime> { Value = (DateTime)value };
        }
    }
}
