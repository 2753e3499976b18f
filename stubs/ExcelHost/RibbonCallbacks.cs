// Stand-in for Microsoft Excel as the add-in's host, used to run the add-in on Linux/Mono; not
// Excel itself. This file reads the ribbon XML and calls its onAction callbacks by name.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace ExcelHost
{
    /// <summary>
    /// Office calls an onAction callback through the add-in's IDispatch: it asks for the name
    /// written in the ribbon XML and invokes it with the IRibbonControl of the button. A class
    /// with ClassInterfaceType.None shows only its COM default interface there, so the name is
    /// looked up, with its exact spelling, among that interface's methods.
    /// </summary>
    internal static class RibbonCallbacks
    {
        /// <summary>
        /// The method Office would call for onAction="name", or null when the default interface
        /// has no such method taking the control alone.
        /// </summary>
        internal static MethodInfo Resolve(Type addInType, string name)
        {
            var attribute = (ComDefaultInterfaceAttribute)Attribute.GetCustomAttribute(addInType, typeof(ComDefaultInterfaceAttribute));
            if (attribute == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            MethodInfo method = attribute.Value.GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            if (method == null || method.ReturnType != typeof(void) || method.GetParameters().Length != 1)
            {
                return null;
            }
            return method;
        }

        /// <summary>Calls the button's callback on the add-in; its exceptions come out unwrapped.</summary>
        internal static void Invoke(object addIn, RibbonButton button)
        {
            MethodInfo method = Resolve(addIn.GetType(), button.OnAction);
            if (method == null)
            {
                throw new MissingMethodException("Das Add-in hat keinen Rückruf „" + button.OnAction + "“.");
            }

            try
            {
                method.Invoke(addIn, new object[] { new RibbonControl(button.Id, button.Tag) });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>The ribbon's groups with their buttons, in the order of the XML.</summary>
        internal static List<RibbonGroup> ReadGroups(string customUi)
        {
            XDocument document = XDocument.Parse(customUi);
            return document.Descendants().Where(element => element.Name.LocalName == "group")
                .Select(group => new RibbonGroup
                {
                    Label = (string)group.Attribute("label") ?? "",
                    Buttons = group.Elements().Where(element => element.Name.LocalName == "button")
                        .Select(button => new RibbonButton
                        {
                            Id = (string)button.Attribute("id") ?? "",
                            Tag = (string)button.Attribute("tag") ?? "",
                            Label = (string)button.Attribute("label") ?? "",
                            OnAction = (string)button.Attribute("onAction") ?? "",
                            ScreenTip = (string)button.Attribute("screentip") ?? "",
                            SuperTip = (string)button.Attribute("supertip") ?? ""
                        }).ToList()
                }).ToList();
        }
    }

    internal sealed class RibbonGroup
    {
        public string Label;
        public List<RibbonButton> Buttons;
    }

    internal sealed class RibbonButton
    {
        public string Id;
        public string Tag;
        public string Label;
        public string OnAction;
        public string ScreenTip;
        public string SuperTip;
    }

    /// <summary>What Office hands to a callback as IRibbonControl: the button's id and tag.</summary>
    [ComVisible(true)]
    public sealed class RibbonControl
    {
        internal RibbonControl(string id, string tag)
        {
            Id = id;
            Tag = tag;
        }

        public string Id { get; }

        public string Tag { get; }
    }
}
