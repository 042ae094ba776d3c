// サービスのホスト (サービスホストのプログラム) の代わり: App.config のとおりにサービスを開き、Enter キーまで待つ。
using System;
using System.ServiceModel;
using SmartConnectService_FAX_Library;

namespace Example
{
    class Program
    {
        static void Main()
        {
            // Endpoints and base addresses come from App.config, so the printed addresses are the
            // configured ones.
            using (ServiceHost host = new ServiceHost(typeof(SmartConnectService_FAXLibrary)))
            {
                host.Open();
                foreach (Uri address in host.BaseAddresses)
                {
                    Console.WriteLine(address);
                }
                // Blocks until Enter so the service keeps answering calls; Close then stops it.
                Console.ReadLine();
                host.Close();
            }
        }
    }
}
