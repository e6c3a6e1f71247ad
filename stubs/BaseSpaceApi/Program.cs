// Starts the stand-in for the service's web API (see ApiServer.cs) from the command line.
namespace BaseSpaceApi
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string data = null, token = null;
            var codes = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--token": token = args[i + 1]; break;
                    case "--code": codes.Add(args[i + 1]); break;
                }
            }
            if (data == null || token == null)
            {
                Console.Error.WriteLine("usage: BaseSpaceApi.exe --data FOLDER --token TOKEN [--port N] [--code CODE]...");
                return 2;
            }
            var server = new ApiServer(data, token, codes);
            server.Start(port);
            Console.WriteLine("API stand-in listening on {0}, serving {1}", server.BaseUrl, data);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
