/*
 * Declares the WCF contract that SmartConnectService_FAXLibrary implements: file access, SQL
 * execution, shared path settings, and streamed download and upload. Clients call SetItem before
 * the database or transfer operations, and SetString before SetStream.
 */
using System.IO;
using System.ServiceModel;

namespace SmartConnectService_FAX_Library
{
    /// <summary>
    /// 注意: インターフェイス名 "ISmartConnectService_FAXLibrary" を変更する場合、App.config 内の "ISmartConnectService_FAXLibrary" への参照も同時に変更する必要があります。
    /// </summary>
    [ServiceContract]
    public interface ISmartConnectService_FAXLibrary
    {
        [OperationContract]
        Stream GetStream(string filePath);

        [OperationContract]
        void SetString(string filePath);

        [OperationContract]
        bool Del_File(string filePath);

        /// <summary>
        /// The whole message body is this one stream; the target path comes from the earlier
        /// SetString.
        /// </summary>
        [OperationContract]
        string SetStream(System.IO.Stream stream);

        [OperationContract]
        string[] get_fileList(string path, string pattern);

        [OperationContract]
        Responce_DB get_DataTable_from_select_DB(string sql);

        /// <summary>
        /// The implementation executes this argument as SQL text.
        /// </summary>
        [OperationContract]
        int exec_nonquery(string name);

        [OperationContract]
        ItemInfo GetItem();

        [OperationContract]
        void SetItem(ItemInfo item);

        [OperationContract]
        RemoteFileInfo DownloadFile(DownloadRequest request);

        [OperationContract]
        void UploadFile(RemoteFileInfo request);
    }
}
