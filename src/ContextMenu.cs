/*
 * Adds a right-click submenu to polyline objects, with two items that run the on and off commands.
 * Each time the menu pops up, the off item is greyed out unless some selected object already
 * carries this application's xdata. Attach must run before Detach, because Detach removes the
 * extension stored in the static field.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

using System;
using System.Linq;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Talraria.PolylineSegmentLengthOverrule
{
    internal class ContextMenu
    {
        private static readonly RXClass plineClass = RXObject.GetClass(typeof(Polyline));
        private static ContextMenuExtension contextMenu;

        public static void Attach()
        {
            contextMenu = new ContextMenuExtension();
            MenuItem menuItem = new MenuItem("Polyligne ove&rrule");
            _ = contextMenu.MenuItems.Add(menuItem);
            MenuItem item = new MenuItem("&Actif");
            item.Click += ItemOn_Click;
            _ = menuItem.MenuItems.Add(item);
            item = new MenuItem("&Inactif");
            item.Click += ItemOff_Click;
            _ = menuItem.MenuItems.Add(item);
            contextMenu.Popup += ContextMenu_Popup;
            // The extension is registered on the Polyline runtime class, so the submenu is offered
            // for polyline objects.
            Application.AddObjectContextMenuExtension(plineClass, contextMenu);
        }

        public static void Detach()
        {
            Application.RemoveObjectContextMenuExtension(plineClass, contextMenu);
        }

        private static void ContextMenu_Popup(object sender, EventArgs e)
        {
            if(sender is ContextMenuExtension cme)
            {
                PromptSelectionResult psr = AcApp.DocumentManager.MdiActiveDocument.Editor.SelectImplied();
                // If the implied selection cannot be read, the off item keeps the state it had at
                // the previous popup.
                if (psr.Status == PromptStatus.OK)
                {
                    using (OpenCloseTransaction tr = new OpenCloseTransaction())
                    {
                        // Index [0][1] is the Inactif item added in Attach, so any change to the
                        // item order there must be matched here.
                        cme.MenuItems[0].MenuItems[1].Enabled = psr.Value.Cast<SelectedObject>().
                            Select(so => tr.GetObject(so.ObjectId, OpenMode.ForRead)).
                            Any(obj => obj.GetXDataForApplication(PolylineOverrule.RegAppName) != null);
                    }
                }
            }
        }

        private static void ItemOff_Click(object sender, EventArgs e)
        {
            // Sending the command by name lets it run with the current pickfirst set, which its
            // UsePickSet flag picks up.
            AcApp.DocumentManager.MdiActiveDocument?.SendStringToExecute("SEGLEN_OVERRULE_OFF\n", false, false, false);
        }

        private static void ItemOn_Click(object sender, EventArgs e)
        {
            AcApp.DocumentManager.MdiActiveDocument?.SendStringToExecute("SEGLEN_OVERRULE_ON\n", false, false, false);
        }
    }
}
