using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelHost;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class RibbonTests
    {
        private const string RibbonId = "Microsoft.Excel.Workbook";

        [Fact]
        public void EveryOnActionNamesAPublicCallbackOfIRibbonCallbacks()
        {
            string[] actions = XDocument.Parse(new IxleTiaAddIn().GetCustomUI(RibbonId)).Descendants()
                .Select(element => (string)element.Attribute("onAction")).Where(action => action != null).ToArray();

            // Bound the way the host binds them: by exact name on the add-in's COM default interface.
            Assert.All(actions, action =>
            {
                MethodInfo callback = RibbonCallbacks.Resolve(typeof(IxleTiaAddIn), action);
                Assert.True(callback != null, "onAction=\"" + action + "\" names no callback.");
                Assert.Equal(typeof(IRibbonCallbacks), callback.DeclaringType);
                Assert.True(callback.IsPublic);
            });
            // Each callback has its button, once.
            Assert.Equal(typeof(IRibbonCallbacks).GetMethods().Select(method => method.Name).OrderBy(name => name), actions.OrderBy(name => name));
        }

        /// <summary>
        /// A click as the host does it: the callback named by the button, with the button as its
        /// control. Info opens the About window; a licensed button stops at the activation dialog,
        /// since no licence server is reachable; the update check without a stored code asks for
        /// activation first. All are modal, so they are closed from a timer; the caption tells
        /// which one was shown.
        /// </summary>
        [Theory]
        [InlineData("Info", "Info – TabellenFaktura")]
        [InlineData("ZUGFeRD-Rechnung erstellen", "TabellenFaktura freischalten")]
        [InlineData("Nach Updates suchen", "Nach Updates suchen")]
        public void ButtonClickOpensItsWindow(string label, string caption)
        {
            var addIn = new IxleTiaAddIn();
            RibbonButton button = RibbonCallbacks.ReadGroups(addIn.GetCustomUI(RibbonId))
                .SelectMany(group => group.Buttons).Single(item => item.Label == label);

            Assert.Equal(caption, CloseModalWindow(() => RibbonCallbacks.Invoke(addIn, button)));
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form.Visible);
        }

        /// <summary>
        /// The host's lifecycle calls with the Excel stand-in. In showcase mode startup skips the
        /// licence check and shows nothing; shutdown closes a window the add-in holds open (put
        /// where ShowInvoicePreview keeps it, as that callback stops at the licence check), and
        /// the second shutdown call is a no-op.
        /// </summary>
        [Fact]
        public void ShowcaseStartupShowsNoWindowAndShutdownClosesOpenOnes()
        {
            string showcase = Environment.GetEnvironmentVariable("TABELLENFAKTURA_SHOWCASE");
            Environment.SetEnvironmentVariable("TABELLENFAKTURA_SHOWCASE", "1");
            try
            {
                using (new JournalTestFolder())
                {
                    var excel = new ExcelStandIn.Application();
                    var addIn = new IxleTiaAddIn();
                    Assert.Null(CloseModalWindow(() =>
                    {
                        AddInLifecycle.OnConnection(addIn, excel);
                        AddInLifecycle.OnStartupComplete(addIn);
                    }));
                    Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form.Visible);

                    var preview = new InvoicePreviewForm(excel) { ShowInTaskbar = false };
                    typeof(IxleTiaAddIn).GetField("previewForm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addIn, preview);
                    preview.Show();
                    AddInLifecycle.OnBeginShutdown(addIn);
                    Assert.True(preview.IsDisposed);
                    AddInLifecycle.OnDisconnection(addIn);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TABELLENFAKTURA_SHOWCASE", showcase);
            }
        }

        /// <summary>Runs the action, closing the first modal window it shows; returns that window's caption, or null.</summary>
        private static string CloseModalWindow(Action action)
        {
            string seen = null;
            using (var closer = new Timer { Interval = 50 })
            {
                closer.Tick += delegate
                {
                    Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && form.Modal);
                    if (shown == null) return;
                    closer.Stop();
                    seen = shown.Text;
                    shown.Close();
                };
                closer.Start();
                action();
            }
            return seen;
        }
    }
}
