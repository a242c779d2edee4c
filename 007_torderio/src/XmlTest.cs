/*
 * Logs in to a Mellanox XML API over plain HTTP with the given host and credentials, sends one
 * "get" item for the chassis hostname path, prints each response item as Name:Type=Value, then
 * logs out. The calls run in the order Login, RequestXtree, Logout, with a marker line printed
 * before each step.
 */
using Vallalin.Common.Mellanox;
using torderio.Options;
using System;
using System.Collections.Generic;

namespace torderio
{
    public class XmlTest
    {
        internal static int RunTest(Options4360FKXMLTEST opts)
        { 
            MellanoxXmlApiClient client = new MellanoxXmlApiClient(opts.Host, "http", false);
            Console.WriteLine("==login");
            client.Login(opts.Username, opts.Password);
            Console.WriteLine("==request");
            MellanoxApiRequestItem[] items = new List<MellanoxApiRequestItem>() {
                new MellanoxApiRequestItem() {
                    Name = "get",
                    Value = "/mlnxos/v1/chassis/hostname"
                }
            }.ToArray();
            MellanoxApiResponseItem[] res = client.RequestXtree(items);
            foreach (var item in res) {
                Console.WriteLine($"{item.Name}:{item.Type}={item.Value}");
            }
            Console.WriteLine("==logout");
            // No try/finally surrounds these calls, so an exception from Login or RequestXtree
            // leaves this logout call unreached.
            client.Logout();
            return 0;
        }
    }
}
