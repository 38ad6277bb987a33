using System.IO;

namespace Hashing
{
    internal static class Program
    {
        private static void Main()
        {
            // the log socket is bound inside this folder
            Directory.CreateDirectory(Server.RunDirectory);
            LogServerHost.RunLogServer();
        }
    }
}
