using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelHost;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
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
        /// since no licence server is reachable. Both are modal, so they are closed from a timer.
        /// </summary>
        [Theory]
        [InlineData("Info", typeof(AboutForm))]
        [InlineData("ZUGFeRD-Rechnung erstellen", typeof(LicenseActivationForm))]
        public void ButtonClickOpensItsWindow(string label, Type window)
        {
            var addIn = new IxleTiaAddIn();
            RibbonButton button = RibbonCallbacks.ReadGroups(addIn.GetCustomUI(RibbonId))
                .SelectMany(group => group.Buttons).Single(item => item.Label == label);
            Type seen = null;
            using (var closer = new Timer { Interval = 50 })
            {
                closer.Tick += delegate
                {
                    Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && form.Modal);
                    if (shown == null) return;
                    closer.Stop();
                    seen = shown.GetType();
                    shown.Close();
                };
                closer.Start();
                RibbonCallbacks.Invoke(addIn, button);
            }

            Assert.Equal(window, seen);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form.Visible);
        }
    }
}
