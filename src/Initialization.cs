/*
 * Loads the extension in three steps: creating the overrule registers it, the context menu is
 * attached, and an Idle handler waits for the first active document. Once a document is open, that
 * handler regenerates it so existing tagged polylines show their labels, and prints usage help.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

using System;

[assembly: ExtensionApplication(typeof(Talraria.PolylineSegmentLengthOverrule.Initialization))]
namespace Talraria.PolylineSegmentLengthOverrule
{
    public partial class Initialization : IExtensionApplication
    {
        /// <summary>
        /// Holds the one overrule instance for the session; Terminate detaches only the menu.
        /// </summary>
        internal static PolylineOverrule overrule;

        public void Initialize()
        {
            overrule = new PolylineOverrule();
            ContextMenu.Attach();
            Application.Idle += OnIdle;
        }

        public void Terminate()
        {
            ContextMenu.Detach();
        }

        private void OnIdle(object sender, EventArgs e)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // Removing the handler before anything else makes it run only once, at the first
                // idle moment with a document open.
                Application.Idle -= OnIdle;
                UpdateOverrule(doc);
                doc.Editor.WriteMessage
                ("\nPolylineSegmentLengthOverrule chargé.\nUtiliser les commandes SEGLEN_OVERRULE_ON et SEGLEN_OVERRULE_OFF ou le menu contextuel.\n");
            }
        }

        /// <summary>
        /// Regenerates the document so polylines that already carry the xdata show their labels.
        /// </summary>
        private static void UpdateOverrule(Document doc)
        {
            doc.Editor.Regen();
        }
    }
}
