/*
 * One chunk returned by a Read call, with the export's progress flags.
 */
using System.Web.Services;

namespace Marshal.Integrator
{
    public struct exportRead
    {
        public int ChunksRemaining;
        public byte[] Buf;
        public string FileName;
        public bool EndOfFile;
        public bool EndOfExport;
    }
}
