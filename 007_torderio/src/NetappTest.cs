/*
 * Logs in over HTTP to a storage system's web service with the given host, system id and
 * credentials, reads its system info and calls ReadEvents(0, 3), then prints the event count and
 * the first event's timestamp.
 */
using torderio.Options;
using Vallalin.Common.NetApp;
using log4net;
using System;
using System.Linq;

namespace torderio
{
    public class NetappTest
    {
        public static int Run(OptionsNETAPPTEST opts)
        {

            var client = new NetAppWebServiceClient("http", opts.Host, opts.SystemId, opts.Username, opts.Password);
            client.Login();
            Console.WriteLine("Logged in");
            StorageSystemInfo info = client.ReadSystemInfo();
            var events = client.ReadEvents(0, 3);
            Console.WriteLine("#Events:   " + events.Count + ", first' timestamp: " + events?.FirstOrDefault()?.TimestampStr);

            Console.WriteLine();
            return 0;
        }
    }
}
