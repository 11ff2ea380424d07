/*
 * Exercises ContentManagerServiceApi over real HTTP against the in-process server from
 * stubs/CmServer. The constructor starts a server published as CMServiceAPI on a free port and
 * connects _api to it. Helpers write temporary files to upload and look up record type URIs by
 * name. Every server and api created is collected in _started and disposed, along with the
 * temporary directory, when xUnit disposes the class after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CmServer;
using HP.HPTRIM.ServiceModel;
using MIVITIX_CM_Common;
using Xunit;

namespace WelvaVan.Tests
{
    // Each test has its own stand-in server (stubs/CmServer), started in-process on a free port
    public sealed class ContentManagerServiceApiTests : IDisposable
    {
        /// <summary>
        /// Entries can be null: Connect adds the api even when connecting failed, which is why
        /// Dispose checks for null.
        /// </summary>
        private readonly List<IDisposable>        _started = new List<IDisposable>();
        private readonly string                   _dir     = Directory.CreateTempSubdirectory().FullName;
        private readonly ContentManagerServiceApi _api;

        public ContentManagerServiceApiTests()
        {
            Connect(StartServer("CMServiceAPI"), out _api);
        }

        public void Dispose()
        {
            _started.ForEach(s => s?.Dispose());
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Connect_TriesEachServiceName_AndSaysWhatFails()
        {
            ContentManagerServiceApi api;
            // The api must also find a server published as HPRMServiceAPI; a server under any
            // other name yields the "not found" message instead.
            var server = StartServer("HPRMServiceAPI");
            Assert.True(ContentManagerServiceApi.Connect(new ConnectParams { WorkgroupServer = server, UserName = "user", Password = "secret" }, out api).Success);
            Assert.Equal(string.Format("Server '{0}' (Service API)", server), api.ToString());
            api.Dispose();
            // After Dispose, calls must throw ObjectDisposedException rather than reach the
            // server.
            Assert.Throws<ObjectDisposedException>(() => api.GetRecords());

            var other = StartServer("OtherServiceAPI");
            Assert.Equal(string.Format("Content Manager Service API not found on server '{0}'", other), Connect(other, out api).Message);
            Assert.Equal("Workgroup Server not specified", Connect("", out api).Message);
            // Nothing listens on the released port, so connecting fails; the response's message is
            // then its exception's message, and api stays null.
            var closed = Connect("localhost:" + FreePort(), out api);
            Assert.Equal(closed.Exception.Message, closed.Message);
            Assert.Null(api);
        }

        [Fact]
        public void GetRecord_ReadsTypeContainerAndRelationships()
        {
            var folder  = Upload(TypeUri("Folder"));
            var related = Upload(TypeUri("Document"));
            // The second relationship names no RecordRelationshipType, and the assertions below
            // expect it to be dropped, leaving only the Related one.
            var uri     = Upload(new UploadDocumentParams
            {
                RecordTypeUri      = TypeUri("Document"),
                Title              = "Report",
                ContainerUri       = folder,
                ChildRelationships = new Dictionary<long, string> { { related, "Related" }, { folder, "NoSuchRelationship" } }
            }, "report.pdf");

            var record = _api.GetRecord(uri);
            // Revision 1 comes from the first upload of a new record, and IsElectronic holds
            // because the record has a document.
            Assert.Equal(new object[] { "Report", "pdf", 1, true, "Document", folder },
                         new object[] { record.Title, record.Extension, record.RevisionNumber, record.IsElectronic, record.RecordType.Name, record.Container.Uri });
            var relationship = Assert.Single(record.ChildRelationships);
            Assert.Equal(new object[] { related, "Related" }, new object[] { relationship.RelatedRecordUri, relationship.RelationType });
            // The folder counts as a container because another record now names it as its
            // Container.
            Assert.True(_api.GetRecord(folder).IsContainer);
            // An unknown URI must give null, not an exception.
            Assert.Null(_api.GetRecord(uri + 100));
        }

        [Fact]
        public void GetRecords_ReadsEveryPage()
        {
            var document = TypeUri("Document");
            // All 51 records must come back from GetRecords("all"), in upload order, however the
            // api pages its reads.
            var uris     = Enumerable.Range(0, 51).Select(i => Upload(document)).ToList();

            Assert.Equal(uris, _api.GetRecords("all").Select(r => r.Uri));
            Assert.Equal(uris[50], _api.GetRecords(string.Format("uri:{0}", uris[50])).Single().Uri);
        }

        [Fact]
        public void GetRecordTypes_GivesEachTypeTheFieldsItUses()
        {
            var types = _api.GetRecordTypes();

            Assert.Equal(new[] { "Document", "Folder" }, types.Select(t => t.Name));
            // Document uses both fields and Folder only ReviewDate, matching the usedBy lists the
            // server was built with; the expected order is not the order in which the server added
            // them.
            Assert.Equal(new[] { "ReferenceNumber", "ReviewDate" }, types[0].AdditionalFields.Select(f => f.SearchClauseName));
            Assert.Equal(new[] { "ReviewDate" }, types[1].AdditionalFields.Select(f => f.SearchClauseName));
            Assert.Equal("Folder", _api.GetRecordType(types[1].Uri).Name);

            var server = _started.OfType<Server>().Single();
            // Adding 100 more Folder fields makes 101 in all, and every one of them must reach the
            // Folder type.
            Enumerable.Range(0, 100).ToList().ForEach(i => server.AddField("Field " + i, "Field" + i, typeof(int), "Folder"));
            Assert.Equal(101, _api.GetRecordTypes()[1].AdditionalFields.Count);
        }

        [Fact]
        public void UploadDocument_OntoRecord_NewRevisionOnlyWhenAsked_KeepsBookedOut()
        {
            var uri = Upload(TypeUri("Document"));

            // Uploading onto an existing Uri keeps that URI. Only the MakeNewRevision upload
            // raises the revision, so after three uploads it is 2, and the last file's name sets
            // the extension.
            Assert.Equal(uri, Upload(new UploadDocumentParams { Uri = uri, MakeNewRevision = true, Comments = "second" }));
            Assert.Equal(uri, Upload(new UploadDocumentParams { Uri = uri, KeepBookedOut = true }, "third.docx"));
            Assert.Equal(new object[] { 2, "docx" }, new object[] { _api.GetRecord(uri).RevisionNumber, _api.GetRecord(uri).Extension });
            // KeepBookedOut left the record checked out, so undoing the checkout must succeed
            // here.
            _api.UndoCheckout(uri);
        }

        [Fact]
        public void DownloadDocument_SavesTheRecordsFile()
        {
            var uri = Upload(new UploadDocumentParams { RecordTypeUri = TypeUri("Document") }, "notes.txt", "the notes");
            var to  = Directory.CreateDirectory(Path.Combine(_dir, "to")).FullName;

            // The download keeps the uploaded file's name, and the returned path is where the
            // content was written.
            Assert.Equal(Path.Combine(to, "notes.txt"), _api.DownloadDocument(uri, to));
            Assert.Equal("the notes", File.ReadAllText(Path.Combine(to, "notes.txt")));
        }

        [Fact]
        public void Checkout_AndUndoCheckout()
        {
            var uri = Upload(TypeUri("Document"));

            _api.Checkout(uri, _dir, "editing");
            // A second checkout, and an undo when nothing is checked out, are both refused by the
            // server and must surface as WebException.
            Assert.Throws<WebException>(() => _api.Checkout(uri, _dir));
            _api.UndoCheckout(uri);
            Assert.Throws<WebException>(() => _api.UndoCheckout(uri));
        }

        [Fact]
        public void UpdateCustomField_SetsNumberAndDate_OfServiceApiRecordsOnly()
        {
            var uri    = Upload(TypeUri("Document"));
            var record = _api.GetRecord(uri);

            _api.UpdateCustomField(record, "ReferenceNumber", 42);
            _api.UpdateCustomField(record, "ReviewDate", new DateTime(2026, 12, 31));

            // The cast expects the api's own CmServiceApiRecord; the date is read from its Record
            // because GetFieldValueLong gives only numbers.
            var read = (CmServiceApiRecord)_api.GetRecord(uri, new List<string> { "ReferenceNumber", "ReviewDate" });
            Assert.Equal(42, read.GetFieldValueLong("ReferenceNumber"));
            Assert.Equal(new DateTime(2026, 12, 31), ((TrimProperty<DateTime>)read.Record.Fields["ReviewDate"]).Value);
            // A record of a class the api did not create is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => _api.UpdateCustomField(new OtherRecord(), "ReferenceNumber", 1));
        }

        [Fact]
        public void GetFieldValueLong_FetchesFieldTheRecordWasReadWithout()
        {
            var uri    = Upload(TypeUri("Document"));
            var other  = Upload(TypeUri("Document"));
            // record is read before the fields are set, so GetFieldValueLong on it must fetch the
            // current value from the server, giving 7 below.
            var record = _api.GetRecord(uri);
            _api.UpdateCustomField(record, "ReferenceNumber", 7);
            _api.UpdateCustomField(record, "ReviewDate", DateTime.Today);

            Assert.Equal(7, _api.GetRecord(uri).GetFieldValueLong("ReferenceNumber"));
            // A record that never had the field gives null.
            Assert.Null(_api.GetRecord(other).GetFieldValueLong("ReferenceNumber"));
            Assert.Equal(new long?[] { 7, null }, new[] { record.GetFieldValueLong("ReferenceNumber"), record.GetFieldValueLong("ReviewDate") });
        }

        [Fact]
        public void UpdateParentContainer_MovesRecord()
        {
            var folder = Upload(TypeUri("Folder"));
            var uri    = Upload(TypeUri("Document"));

            _api.UpdateParentContainer(uri, folder);

            Assert.Equal(folder, _api.GetRecord(uri).Container.Uri);
        }

        private string StartServer(string name)
        {
            // Returns "localhost:PORT", the WorkgroupServer form, without the service name, which
            // the api must discover itself.
            var port   = FreePort();
            var server = new Server(port, name);
            server.Start();
            _started.Add(server);
            return string.Format("localhost:{0}", port);
        }

        private ConnectResponse Connect(string server, out ContentManagerServiceApi api)
        {
            var response = ContentManagerServiceApi.Connect(new ConnectParams { WorkgroupServer = server }, out api);
            _started.Add(api);
            return response;
        }

        private long TypeUri(string name)
        {
            return _api.GetRecordTypes().Single(t => t.Name == name).Uri;
        }

        private long Upload(long recordTypeUri)
        {
            return Upload(new UploadDocumentParams { RecordTypeUri = recordTypeUri });
        }

        private long Upload(UploadDocumentParams upload, string fileName = "file.txt", string content = "content")
        {
            // Each upload writes a real file in _dir (file.txt with "content" by default), so a
            // later upload of the same name overwrites the earlier file once it has been sent.
            upload.FilePath = Path.Combine(_dir, fileName);
            File.WriteAllText(upload.FilePath, content);
            return _api.UploadDocument(upload);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped at once
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A record the api did not create, for the ArgumentException check; it never has a field
        /// value.
        /// </summary>
        private sealed class OtherRecord : CmRecordBaseX, ICmRecord
        {
            public long? GetFieldValueLong(string fieldSearchClauseName)
            {
                return null;
            }
        }
    }
}
