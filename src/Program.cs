using System.Text;
using FiskalizujDll;
using FiskalizujEXE.support;

namespace FiskalizujEXE
{
    public class Program
    {
        public static Config config;
        public static CmdArgs cmdArgs;
        public static D3.Client.JsonRpcClient JsonRpcClient;
        static void Main(string[] args)
        {
            // Must run first: argument parsing and the request code read and change this shared
            // configuration.
            config = Config.Init();

            Process.SetUrlRpc(config.ServerJsonRpcUrl,
                string.IsNullOrEmpty(config.AuthCookiePath) ? "" : config.AuthCookiePath);

            // Keeps the device session that `register` logs in, in the folder of the cookie path.
            CookieStore.Instance = new CookieStore(FileManager.CheckAndCreateDirectory(config.AuthCookiePath));

            // Parsing the arguments also dispatches and runs the whole request.
            cmdArgs = new CmdArgs(args);
        }

        public static StringBuilder sb = new StringBuilder();
    }
}
