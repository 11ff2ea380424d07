// The library's example: dotnet run --project example -- SERVER FILE...
using System;
using System.IO;
using System.Linq;
using MIVITIX_CM_Common;
using WelvaVan;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Exits with 1 when connecting fails and with 0 once every file has been uploaded, read
        /// back and downloaded; an exception in those later steps ends the program without reaching
        /// either return.
        /// </summary>
        public static int Main(string[] args)
        {
            ContentManagerServiceApi serviceApi;
            // Connect reports failure in the response instead of throwing, and serviceApi then
            // stays null, so it is only used after response.Success is checked.
            var response = ContentManagerServiceApi.Connect(new ConnectParams { WorkgroupServer = args.FirstOrDefault() }, out serviceApi);
            Console.WriteLine(response.Success ? serviceApi.ToString() : response.Message);
            if (!response.Success)
            {
                return 1;
            }

            // Disposing ends the connection; the tests expect calls made after that to throw
            // ObjectDisposedException.
            using (serviceApi)
            {
                var recordTypes = serviceApi.GetRecordTypes();
                foreach (var recordType in recordTypes)
                {
                    Console.WriteLine(string.Format("Record type {0}: {1}", recordType.Name, string.Join(", ", recordType.AdditionalFields.Select(f => f.Name))));
                }

                var destDir = Directory.CreateTempSubdirectory().FullName;
                foreach (var file in args.Skip(1))
                {
                    // Each file after the server argument becomes a new record (Uri left 0) of the
                    // first record type listed, and is then read back by the URI the upload
                    // returns.
                    var record = serviceApi.GetRecord(serviceApi.UploadDocument(new UploadDocumentParams { RecordTypeUri = recordTypes[0].Uri, FilePath = file }));
                    Console.WriteLine(string.Format("Record {0} {1} '{2}' .{3} revision {4}", record.Uri, record.Number, record.Title, record.Extension, record.RevisionNumber));
                    Console.WriteLine(serviceApi.DownloadDocument(record.Uri, destDir));
                }
            }
            return 0;
        }
    }
}
