/*
 * Exercises the FAX service class directly and, in one test, through a WCF host built from
 * App.config. Each test instance makes its own temporary folder, registers an ItemInfo whose
 * MyDocument and AppData point into it, creates the folder and empty database file that the
 * service's paths expect, and deletes everything again in Dispose. Database tests create their own
 * table in that file, so no test depends on data left by another. File tests place files under the
 * temporary folder and compare the service's answers with what was written.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Text;
using SmartConnectService_FAX_Library;
using Xunit;

namespace SmartConnectService_FAX_Library.Tests
{
    // サービスはプロファイルとパスを static に持つため、同じコレクションで順に実行する
    [Collection("SmartConnectService_FAXLibrary")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so the GUID name gives every test a fresh folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly SmartConnectService_FAXLibrary _service = new SmartConnectService_FAXLibrary();
        private readonly ItemInfo _item;

        public ServiceTests()
        {
            Directory.CreateDirectory(_dir);
            _item = new ItemInfo { MyDocument = Path.Combine(_dir, "doc"), AppData = Path.Combine(_dir, "app") };
            // The service keeps the item statically, so this registration also serves later calls
            // made through the WCF host.
            _service.SetItem(_item);
            // Linux では Windows 形式の区切り "\\" もファイル名の一部になる
            Directory.CreateDirectory(_item.MyDocument + "\\Hikari FAX Denwa CTI\\");
            // SQLite treats a zero-length file as an empty database, so CREATE TABLE works, and
            // the stub's FailIfMissing is satisfied because the file exists.
            File.WriteAllBytes(_item.AppData + "\\EVNENIA.JP\\ひかりFAX電話CTI\\hd_fax_cti.sdf", new byte[0]);
        }

        public void Dispose()
        {
            // Recursive delete removes the database file and any uploaded files along with the
            // folder.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void GetFileList_ListsMatchingFiles()
        {
            File.WriteAllText(Path.Combine(_dir, "a.tif"), "");
            File.WriteAllText(Path.Combine(_dir, "b.txt"), "");
            // Only a.tif matches the pattern, and the expected entry is the full path rather than
            // the bare name.
            Assert.Equal(new[] { Path.Combine(_dir, "a.tif") }, _service.get_fileList(_dir, "*.tif"));
        }

        [Fact]
        public void GetStream_ReadsFileBytes()
        {
            string path = Path.Combine(_dir, "a.tif");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            using (Stream stream = _service.GetStream(path))
            {
                MemoryStream read = new MemoryStream();
                stream.CopyTo(read);
                Assert.Equal(new byte[] { 1, 2, 3 }, read.ToArray());
            }
        }

        [Fact]
        public void SetStream_WritesToSetStringPath()
        {
            string path = Path.Combine(_dir, "out.tif");
            // SetStream takes its target from the earlier SetString call, so this order is
            // required.
            _service.SetString(path);
            Assert.Equal(path, _service.SetStream(new MemoryStream(new byte[] { 4, 5 })));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void DelFile_DeletesFile_OrAnswersFalse()
        {
            string path = Path.Combine(_dir, "a.tif");
            File.WriteAllText(path, "");
            Assert.True(_service.Del_File(path));
            Assert.False(File.Exists(path));
            // フォルダーはファイルとして削除できない
            Assert.False(_service.Del_File(_item.MyDocument + "\\Hikari FAX Denwa CTI\\"));
        }

        [Fact]
        public void ExecNonQuery_AnswersRowsAffected()
        {
            _service.exec_nonquery("CREATE TABLE fax (id INTEGER PRIMARY KEY, name TEXT)");
            Assert.Equal(1, _service.exec_nonquery("INSERT INTO fax (id, name) VALUES (1, 'a')"));
            Assert.Equal(1, _service.exec_nonquery("INSERT INTO fax (id, name) VALUES (2, 'b')"));
            // The UPDATE has no WHERE clause and touches both inserted rows, giving 2.
            Assert.Equal(2, _service.exec_nonquery("UPDATE fax SET name = 'c'"));
        }

        [Fact]
        public void ExecNonQuery_Failure_AnswersMinusOneAndRollsBack()
        {
            _service.exec_nonquery("CREATE TABLE fax (id INTEGER PRIMARY KEY, name TEXT)");
            _service.exec_nonquery("INSERT INTO fax (id, name) VALUES (1, 'a')");
            // The UPDATE succeeds, then the INSERT fails on a missing table; the expected -1
            // together with the next check shows that the whole text runs in one transaction that
            // is rolled back.
            Assert.Equal(-1, _service.exec_nonquery("UPDATE fax SET name = 'b'; INSERT INTO none VALUES (1)"));
            // The name is still "a", so the earlier UPDATE did not survive.
            Assert.Equal("a", _service.get_DataTable_from_select_DB("SELECT name FROM fax").Data_Table.Rows[0]["name"]);
        }

        [Fact]
        public void GetDataTable_AnswersRows()
        {
            _service.exec_nonquery("CREATE TABLE fax (id INTEGER PRIMARY KEY, name TEXT)");
            _service.exec_nonquery("INSERT INTO fax (id, name) VALUES (1, 'a')");
            Responce_DB res = _service.get_DataTable_from_select_DB("SELECT id, name FROM fax");
            // On success the message is an empty string, not null.
            Assert.Equal("", res.Err_Message);
            Assert.Equal(1, res.Data_Table.Rows.Count);
            Assert.Equal("a", res.Data_Table.Rows[0]["name"]);
        }

        [Fact]
        public void GetDataTable_Failure_AnswersErrorMessage()
        {
            Responce_DB res = _service.get_DataTable_from_select_DB("SELECT * FROM none");
            Assert.Null(res.Data_Table);
            // SQLite's error text names the missing table, which is why "none" appears.
            Assert.Contains("none", res.Err_Message);
        }

        [Fact]
        public void UploadFile_ThenDownloadFile_InMyDocument()
        {
            // In process, GetItem must hand back the very object given to SetItem.
            Assert.Same(_item, _service.GetItem());
            _service.UploadFile(new RemoteFileInfo { FileName = "a.tif", FileByteStream = new MemoryStream(Encoding.UTF8.GetBytes("fax")) });
            using (RemoteFileInfo file = _service.DownloadFile(new DownloadRequest { FileName = "a.tif" }))
            {
                Assert.Equal("a.tif", file.FileName);
                // "fax" is three bytes in UTF-8, so Length is 3.
                Assert.Equal(3, file.Length);
                Assert.Equal("fax", new StreamReader(file.FileByteStream).ReadToEnd());
            }
            // フォルダーの外を指すファイル名は扱わない
            File.WriteAllText(Path.Combine(_dir, "b.tif"), "b");
            // An absolute path outside the folder yields a result with no stream instead of an
            // exception.
            Assert.Null(_service.DownloadFile(new DownloadRequest { FileName = Path.Combine(_dir, "b.tif") }).FileByteStream);
            // A relative name climbing out of the folder is refused by throwing.
            Assert.Throws<UnauthorizedAccessException>(() => _service.UploadFile(new RemoteFileInfo { FileName = "../c.tif", FileByteStream = new MemoryStream() }));
            // Confirms nothing was written beside the test folder's other files.
            Assert.False(File.Exists(Path.Combine(_dir, "c.tif")));
        }

        [Fact]
        public void Client_UploadsAndDownloadsThroughAppConfigHost()
        {
            using (ServiceHost host = new ServiceHost(typeof(SmartConnectService_FAXLibrary)))
            {
                host.Open();
                // Streamed mode lets the message body carry the Stream, and the size limit is
                // raised above the 65536-byte default so larger files fit.
                BasicHttpBinding binding = new BasicHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = int.MaxValue };
                ChannelFactory<ISmartConnectService_FAXLibrary> factory = new ChannelFactory<ISmartConnectService_FAXLibrary>(binding, new EndpointAddress(host.BaseAddresses[0]));
                ISmartConnectService_FAXLibrary client = factory.CreateChannel();
                // SetItem travels over the channel and sets the static item on the host side
                // before the file calls.
                client.SetItem(_item);
                client.UploadFile(new RemoteFileInfo { FileName = "a.tif", Length = 3, FileByteStream = new MemoryStream(Encoding.UTF8.GetBytes("fax")) });
                RemoteFileInfo file = client.DownloadFile(new DownloadRequest { FileName = "a.tif" });
                Assert.Equal(3, file.Length);
                Assert.Equal("fax", new StreamReader(file.FileByteStream).ReadToEnd());
                // The factory is closed while the host is still open, before the using block
                // disposes the host.
                factory.Close();
            }
        }
    }
}
