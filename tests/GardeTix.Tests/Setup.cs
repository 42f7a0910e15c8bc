using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

// EvnovexPhp, the unserialize cursor and EvnovexRouterPhp hold static state: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardeTix.Tests
{
    public static class Setup
    {
        public const string MysqlConn = "server=127.0.0.1;port=3306;uid=gardetix;pwd=gardetix;database=gardetix_test;SslMode=none";

        [ModuleInitializer]
        public static void Init()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Timers, HttpListener and the async clients all wait on pool threads.
            ThreadPool.SetMinThreads(16, 16);
        }

        // The library's readers offer GetEnumerator alone, for foreach.
        public static List<T> Rows<T>(Func<IEnumerator<T>> getEnumerator)
        {
            var rows = new List<T>();
            var e = getEnumerator();
            while (e.MoveNext()) rows.Add(e.Current);
            return rows;
        }

        // A new folder under /tmp; its name holds no dot, as EvnovexPhp.rename asks.
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gtx" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
