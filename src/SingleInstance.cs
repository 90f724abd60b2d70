using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace FolderOrg
{
    // 한 번에 하나만 — 먼저 뜬 프로세스가 이름 있는 파이프를 열고, 나중에 뜬 쪽은 거기에 한 줄을 보낸다.
    // 이름 있는 Mutex는 Mono에서 프로세스끼리 나눠지지 않으므로, 파이프에 실제로 붙어 보는 것으로 판단한다.
    internal static class SingleInstance
    {
        private static readonly string PipeName = "FolderOrg." + Environment.UserName;
        private static NamedPipeServerStream first;          // TryBecomePrimary가 열어 둔 서버

        /// <summary>먼저 떠 있는 프로세스가 없으면 이 프로세스가 첫째가 되고 파이프를 연다.</summary>
        public static bool TryBecomePrimary()
        {
            try
            {
                using (var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    c.Connect(300);
                    return false;                              // 누군가 듣고 있음
                }
            }
            catch { }
            first = NewServer();
            return true;
        }

        public static void SendToPrimary(string line)
        {
            try
            {
                using (var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    c.Connect(3000);
                    byte[] b = Encoding.UTF8.GetBytes(line + "\n");
                    c.Write(b, 0, b.Length);
                    c.Flush();
                }
            }
            catch { }
        }

        /// <summary>받은 줄마다 onLine을 부른다(백그라운드 스레드).</summary>
        public static void Listen(Action<string> onLine)
        {
            var t = new Thread(delegate()
            {
                NamedPipeServerStream s = Interlocked.Exchange(ref first, null) ?? NewServer();
                while (true)
                {
                    try
                    {
                        s.WaitForConnection();
                        // 다음 손님을 받을 서버를 먼저 열어 두어, 그 사이에 뜬 프로세스도 첫째가 있음을 안다.
                        NamedPipeServerStream next = NewServer();
                        string line;
                        using (var r = new StreamReader(s, Encoding.UTF8)) line = r.ReadLine();
                        s = next;
                        if (!string.IsNullOrEmpty(line)) onLine(line);
                    }
                    catch { Thread.Sleep(200); try { s.Dispose(); s = NewServer(); } catch { } }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        private static NamedPipeServerStream NewServer()
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }
    }
}
