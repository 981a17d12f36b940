// Stand-in, built on Linux only: Mono keeps a named System.Threading.Mutex inside its own process, so a second copy of
// Forge Desk would never see the first. This one holds a lock (flock) on a file named after the mutex in the temp folder,
// which every process sees and which is let go when its owner ends. Only the members App.Start uses.
using System.IO;
using System.Runtime.InteropServices;

namespace System.Threading
{
    class Mutex : IDisposable
    {
        readonly FileStream file;

        [DllImport("libc")] static extern int flock(int fd, int operation);

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            file = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            createdNew = Take();
        }

        bool Take() { return flock(file.SafeFileHandle.DangerousGetHandle().ToInt32(), 2 | 4) == 0; }   // LOCK_EX | LOCK_NB

        public bool WaitOne(int milliseconds)
        {
            for (int waited = 0; waited < milliseconds; waited += 100)
            {
                if (Take()) return true;
                Thread.Sleep(100);
            }
            return Take();
        }

        public void Dispose() { file.Dispose(); }
    }
}
