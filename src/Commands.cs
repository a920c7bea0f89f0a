/*
 * Two commands either tag the selected lightweight polylines with this application's xdata or
 * remove it, which turns PolylineOverrule's length labels on or off for each polyline. Both
 * commands get their objects from SelectPolylines, which also takes a pickfirst set because of
 * UsePickSet. They then pass one shared result buffer to AddXdata for every selected object.
 * AddXdata first registers the application name, since xdata can only be attached under a
 * registered name, and then writes the buffer to each polyline in its own transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Talraria.PolylineSegmentLengthOverrule
{
    public class Commands
    {
        [CommandMethod("SEGLEN_OVERRULE_ON", CommandFlags.UsePickSet)]
        public static void ActivateOverrule()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            PromptSelectionResult psr = SelectPolylines();
            if (psr.Status == PromptStatus.OK)
            {
                // PolylineOverrule.WorldDraw reads these values by position: the 1040 real is the
                // label height and the 1070 short is the decimal count, both copied from the
                // drawing's current TEXTSIZE and LUPREC when the command runs.
                using(ResultBuffer rb = new ResultBuffer(
                    new TypedValue(1001, PolylineOverrule.RegAppName),
                    new TypedValue(1040, db.Textsize),
                    new TypedValue(1070, db.Luprec)))
                {
                    foreach (SelectedObject obj in psr.Value)
                    {
                        AddXdata(obj.ObjectId, rb);
                    }
                }
            }
        }

        [CommandMethod("SEGLEN_OVERRULE_OFF", CommandFlags.UsePickSet)]
        public static void DeactivateOverrule()
        {
            PromptSelectionResult psr = SelectPolylines(onlyOverruled: false);
            if (psr.Status == PromptStatus.OK)
            {
                // A buffer that holds only the application name replaces that application's xdata
                // with nothing, so the polyline no longer passes the overrule's xdata filter and
                // is drawn normally.
                using (ResultBuffer rb = new ResultBuffer(new TypedValue(1001, PolylineOverrule.RegAppName)))
                {
                    foreach (SelectedObject obj in psr.Value)
                    {
                        AddXdata(obj.ObjectId, rb);
                    }
                }
            }
        }

        private static PromptSelectionResult SelectPolylines(bool onlyOverruled = false)
        {
            Editor ed = AcApp.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions pso = new PromptSelectionOptions() { RejectObjectsOnLockedLayers = true };
            // Both filters limit the selection to LWPOLYLINE, so the Polyline cast in AddXdata
            // holds for every selected object; the first filter also requires this application's
            // xdata.
            SelectionFilter filter = onlyOverruled ?
                new SelectionFilter(new TypedValue(0, "LWPOLYLINE"), new TypedValue(1001, PolylineOverrule.RegAppName)) :
                new SelectionFilter(new TypedValue(0, "LWPOLYLINE"));
            return ed.GetSelection(pso, filter);
        }

        private static void AddXdata(ObjectId id, ResultBuffer data)
        {
            Database db = id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Ajout de l'appid dans la table si besoin
                string regAppName = (string)data.AsArray()[0].Value;
                RegAppTable regAppTbl = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!regAppTbl.Has(regAppName))
                {
                    RegAppTableRecord regAppTblRec = new RegAppTableRecord() { Name = regAppName };
                    regAppTbl.UpgradeOpen();
                    _ = regAppTbl.Add(regAppTblRec);
                    tr.AddNewlyCreatedDBObject(regAppTblRec, true);
                }

                // Ajout/modification des données étendues sur la polyligne
                Polyline pl = (Polyline)tr.GetObject(id, OpenMode.ForWrite);
                pl.XData = data;
                tr.Commit();
            }
        }
    }
}
