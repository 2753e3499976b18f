using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class WindowTests : IDisposable
    {
        private readonly string directory;
        private readonly string previousDirectory;

        public WindowTests()
        {
            previousDirectory = Environment.GetEnvironmentVariable("TABELLENFAKTURA_DATA_DIRECTORY");
            directory = Path.Combine(Path.GetTempPath(), "tf-windows-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            Environment.SetEnvironmentVariable("TABELLENFAKTURA_DATA_DIRECTORY", directory);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TABELLENFAKTURA_DATA_DIRECTORY", previousDirectory);
            try { Directory.Delete(directory, true); } catch { }
        }

        [Fact]
        public void WindowSizeIsStoredRestoredAndForgottenByResetAll()
        {
            WindowLayoutProfile profile = WindowLayoutProfiles.InvoiceJournal;
            Size preferred;
            using (Form form = Open(profile))
            {
                preferred = form.Size;
                form.Size = new Size(preferred.Width - 120, preferred.Height - 80);
                form.Close();
            }
            using (Form form = Open(profile))
            {
                Assert.Equal(new Size(preferred.Width - 120, preferred.Height - 80), form.Size);
                form.Close();
            }
            WindowSizeStore.ResetAll();
            using (Form form = Open(profile)) Assert.Equal(preferred, form.Size);
        }

        private static Form Open(WindowLayoutProfile profile)
        {
            Form form = new Form { ShowInTaskbar = false };
            WindowSizeStore.Configure(form, profile, null, null);
            return Open(form);
        }

        internal static T Open<T>(T form) where T : Form
        {
            form.ShowInTaskbar = false;
            form.Show();
            Pump();
            return form;
        }

        internal static void Pump()
        {
            for (int i = 0; i < 8; i++)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }
    }
}
