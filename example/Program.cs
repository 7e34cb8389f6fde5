// The host's part: the JalmeZo application server creates the Oracle provider, opens a
// connection for the default user, reads, and disposes the provider.
using System;
using System.Diagnostics;

using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;

namespace HostExample
{
    static class Program
    {
        static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            var connectionString = args.Length > 0 ? args[0] : "User Id=jalmezo;Password=jalmezo;Data Source=localhost/XE";
            using (var provider = new Provider(connectionString, false))
            {
                using (var connection = provider.CreateConnection(UserPropertyTag.DefaultUserOID))
                {
                    var exists = connection.GetObjectsExistance(new[] { UserPropertyTag.DefaultUserOID });
                    Console.WriteLine("Root object exists: {0}", exists[0]);
                }
            }
        }
    }
}
