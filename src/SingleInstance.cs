/*
 * Picks one process per user name as primary through a named mutex. Other processes hand their
 * path to it over a named pipe as a UTF-8 line. The primary's listener thread passes each
 * non-blank, trimmed line to a callback.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PdfToJpg
{
    // 우클릭 메뉴를 여러 PDF에서 한 번에 고르면 프로세스가 여러 개 뜰 수 있다.
    // 먼저 뜬 창이 창구를 쥐고 나머지는 자기 경로를 넘겨준 뒤 끝낸다.
    internal static class SingleInstance
    {
        private static readonly string Id = "WelsaLio_RC_" + Environment.UserName;
        /// <summary>
        /// Held in a static field so the mutex stays referenced for the whole process lifetime.
        /// </summary>
        private static Mutex mutex;

        public static bool TryBecomePrimary()
        {
            bool first;
            mutex = new Mutex(true, @"Local\" + Id, out first);
            return first;
        }

        public static bool SendToPrimary(string path)
        {
            // Up to 40 attempts, each a 100 ms connect plus a 100 ms pause, give about 8 seconds
            // to cover the time before the primary has its pipe open.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", Id, PipeDirection.Out))
                    {
                        pipe.Connect(100);
                        var bytes = Encoding.UTF8.GetBytes(path + "\n");
                        pipe.Write(bytes, 0, bytes.Length);
                        pipe.Flush();
                        return true;
                    }
                }
                catch { Thread.Sleep(100); }
            }
            return false;
        }

        // onPath는 백그라운드 스레드에서 호출된다.
        public static void Listen(Action<string> onPath)
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // Only one server instance exists at a time. When a client disconnects,
                        // ReadLine returns null and a new instance is created for the next sender,
                        // who keeps retrying meanwhile.
                        using (var pipe = new NamedPipeServerStream(Id, PipeDirection.In, 1))
                        {
                            pipe.WaitForConnection();
                            using (var reader = new System.IO.StreamReader(pipe, Encoding.UTF8))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                    if (line.Trim().Length > 0) onPath(line.Trim());
                            }
                        }
                    }
                    catch { Thread.Sleep(50); }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
