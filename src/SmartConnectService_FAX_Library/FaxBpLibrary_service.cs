/*
 * Provides a WCF service that lets clients open, delete, list and write local files, run SQL
 * against a SQL Server Compact database, and stream files in and out of a fixed folder under the
 * user's documents. Two static fields hold state shared by every service instance and client.
 * SetString must precede SetStream, because SetStream writes to the path it stored. SetItem must
 * precede the database and transfer calls, because its AppData and MyDocument values form the
 * database path and the transfer folder.
 */
using System;
using System.IO;
using System.Data;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Data.SqlServerCe;
using System.ServiceModel.Activation;

namespace SmartConnectService_FAX_Library
{
    /// <summary>
    /// Holds per-user folder paths and the machine name; every property defaults to an empty
    /// string, never null, until a client sets it.
    /// </summary>
    [DataContract]
    public class ItemInfo
    {
        private string _username = "";
        private string _mydocument = "";
        private string _appdata = "";
        private string _machinename = "";

        [DataMember]
        public string UserName
        {
            get { return _username; }
            set { this._username = value; }
        }

        [DataMember]
        public string MyDocument
        {
            get { return _mydocument; }
            set { this._mydocument = value; }
        }

        [DataMember]
        public string AppData
        {
            get { return _appdata; }
            set { this._appdata = value; }
        }

        [DataMember]
        public string MachineName
        {
            get { return _machinename; }
            set { this._machinename = value; }
        }

    }

    /// <summary>
    /// Result of a select: a filled table with an empty message on success, or a null table with
    /// the exception message on failure.
    /// </summary>
    [DataContract]
    public class Responce_DB
    {
        private string _err_message = "";
        private DataTable _data_table = null;

        [DataMember]
        public string Err_Message
        {
            get { return _err_message; }
            set { this._err_message = value; }
        }

        [DataMember]
        public DataTable Data_Table
        {
            get { return _data_table; }
            set { this._data_table = value; }
        }

    }

    [MessageContract]
    public class DownloadRequest
    {
        [MessageBodyMember]
        public string FileName;
    }

    /// <summary>
    /// Message contract whose FileName and Length travel as headers the receiver must understand,
    /// with the body consisting only of the stream.
    /// </summary>
    [MessageContract]
    public class RemoteFileInfo : IDisposable
    {
        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public long Length;

        [MessageBodyMember(Order = 1)]
        public System.IO.Stream FileByteStream;

        /// <summary>
        /// Closes the stream and then nulls it, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (FileByteStream != null)
            {
                FileByteStream.Close();
                FileByteStream = null;
            }
        }
    }

    /// <summary>
    /// 注意: ここでクラス名 "SmartConnectService_FAXLibrary" を変更する場合、App.config 内の "SmartConnectService_FAXLibrary" への参照も同時に変更する必要があります。
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class SmartConnectService_FAXLibrary : ISmartConnectService_FAXLibrary
    {
        /// <summary>
        /// Target path for the next SetStream; being static, a value set by one client is what
        /// every later SetStream uses.
        /// </summary>
        private static string _filePath = "";
        /// <summary>
        /// Shared by all clients and replaced wholesale by SetItem.
        /// </summary>
        private static ItemInfo info = new ItemInfo();

        /// <summary>
        /// The opened stream is returned for the caller to read and close; an IOException goes back
        /// to the caller.
        /// </summary>
        public Stream GetStream(string filePath)
        {
            try
            {
                return File.OpenRead(filePath);
            }
            catch (IOException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Any exception yields false; File.Delete does not throw for a missing file in an existing
        /// directory, so that case returns true.
        /// </summary>
        public bool Del_File(string filePath)
        {
            try
            {
                File.Delete(filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void SetString(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Creates or truncates the file at _filePath and closes both streams; if SetString was
        /// never called, the empty path makes File.Open throw.
        /// </summary>
        public string SetStream(System.IO.Stream stream)
        {
            FileStream outstream = File.Open(_filePath, FileMode.Create, FileAccess.Write);
            CopyStream(stream, outstream);
            outstream.Close();
            stream.Close();
            return _filePath;
        }

        /// <summary>
        /// Copies until Read returns 0, writing a dot to the console per chunk; with full reads,
        /// 10000 bytes go as 4096, 4096 and 1808, printing three dots.
        /// </summary>
        private static void CopyStream(System.IO.Stream instream, System.IO.Stream outstream)
        {
            // 4K バッファ
            byte[] buffer = new byte[4096];
            int len = 0;

            while ((len = instream.Read(buffer, 0, 4096)) > 0)
            {
                outstream.Write(buffer, 0, len);
                Console.Write('.');
            }
        }

        /// <summary>
        /// Returns full paths of matching files directly in path; subfolders are not searched.
        /// </summary>
        public string[] get_fileList(string path, string pattern)
        {
            return Directory.GetFiles(path, pattern);
        }

        /// <summary>
        /// Returns the affected row count, or -1 when the command throws and the transaction is
        /// rolled back; a failure to open the connection throws to the caller instead.
        /// </summary>
        public int exec_nonquery(string sql)
        {
            int rs = -1;
            SqlCeConnection conn = new SqlCeConnection("Data Source=" + info.AppData + "\\EVNENIA.JP\\ひかりFAX電話CTI\\hd_fax_cti.sdf");
            conn.Open();
            SqlCeTransaction trans = conn.BeginTransaction();
            SqlCeCommand cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            try
            {
                cmd.CommandText = sql;
                rs = cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch
            {
                trans.Rollback();
            }
            finally
            {
               conn.Close();
            }
            return rs;
        }

        /// <summary>
        /// Errors while filling come back in Err_Message rather than as a fault; only the first
        /// result table is returned.
        /// </summary>
        public Responce_DB get_DataTable_from_select_DB(string sql)
        {
            SqlCeConnection conn = new SqlCeConnection("Data Source=" + info.AppData + "\\EVNENIA.JP\\ひかりFAX電話CTI\\hd_fax_cti.sdf");
            conn.Open();
            DataSet ds = new DataSet();
            try
            {
                //データの検索
                using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(sql, conn))
                {
                    adapter.Fill(ds);
                    adapter.Dispose();
                }
            }
            catch (Exception e)
            {
                return new Responce_DB { Data_Table = null, Err_Message = e.Message };
            }
            finally
            {
                conn.Close();
            }
            return new Responce_DB { Data_Table = ds.Tables[0], Err_Message = ""};
        }

        /// <summary>
        /// Also changes the database path and transfer folder for every client.
        /// </summary>
        public void SetItem(ItemInfo item)
        {
            info = item;
        }

        public ItemInfo GetItem()
        {
            return info;
        }

        //ファイルのダウンロード
        public RemoteFileInfo DownloadFile(DownloadRequest request)
        {
            // Any failure, including a name outside the folder or a missing file, returns this
            // object with a null name and stream and Length 0.
            RemoteFileInfo result = new RemoteFileInfo();
            try
            {
                string filePath = CombineInFolder(info.MyDocument + "\\Hikari FAX Denwa CTI\\", request.FileName);

                //ファイルの存在確認など
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                if (!fileInfo.Exists)
                    throw new System.IO.FileNotFoundException("File not found", request.FileName);

                //ファイルを開く
                System.IO.FileStream stream =
                    new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                //戻り値を作る
                result.FileName = request.FileName;
                result.Length = fileInfo.Length;
                // The stream is left open so the response body can be read from it.
                result.FileByteStream = stream;
            }
            catch
            {
                return result;
            }

            return result;
        }

        //ファイルのアップロード
        public void UploadFile(RemoteFileInfo request)
        {
            // Writes the body stream into the transfer folder under request.FileName, replacing
            // any existing file; FileShare.None keeps other opens out while writing.
            System.IO.FileStream targetStream = null;
            System.IO.Stream sourceStream = request.FileByteStream;
            string path = info.MyDocument + "\\Hikari FAX Denwa CTI\\";
            // An out-of-folder name throws here, before any file is created.
            string filePath = CombineInFolder(path, request.FileName);

            using (targetStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create,
               System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                //read from the input stream in 65000 byte chunks
                const int bufferSize = 65000;
                byte[] buffer = new byte[bufferSize];
                int count = 0;
                while ((count = sourceStream.Read(buffer, 0, bufferSize)) > 0)
                {
                    // save to output stream
                    targetStream.Write(buffer, 0, count);
                }
                targetStream.Close();
                sourceStream.Close();
            }
        }

        //フォルダーの外を指すファイル名は扱わない
        private static string CombineInFolder(string folder, string fileName)
        {
            // Example: folder C:\D\X\ with a.pdf gives C:\D\X\a.pdf and passes; ..\b.pdf gives
            // C:\D\b.pdf and throws; the ordinal check also fails on case differences.
            string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, fileName));
            if (!filePath.StartsWith(System.IO.Path.GetFullPath(folder), StringComparison.Ordinal))
                throw new UnauthorizedAccessException(fileName);
            return filePath;
        }
    }
}
