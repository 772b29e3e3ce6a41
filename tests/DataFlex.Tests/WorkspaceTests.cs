using System;
using System.IO;
using DataFlex;
using Xunit;

namespace DataFlex.Tests {

    public class WorkspaceTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "dfws-" + Guid.NewGuid().ToString("N"));

        public void Dispose() {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void OpensTheSampleWorkspace() {
            CopySample();
            DataFlexWorkspace ws = new DataFlexWorkspace(Path.Combine(dir, "Sample.sws"));
            Assert.True(ws.Opened);
            Assert.Equal("19.1", ws.dfVersion);
            Assert.Equal("Order Entry Sample", ws.Description);
        }

        void CopySample() {
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories)) {
                string target = Path.Combine(dir, f.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
        }
    }

}
