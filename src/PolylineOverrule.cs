/*
 * Replaces the drawing of polylines tagged with this application's xdata: each one is drawn
 * normally, plus a length label centred on every line or arc segment. Label height and decimal
 * count come from the xdata written by Commands. The font file is taken from the database's
 * current text style each time a polyline is drawn.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;


using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Talraria.PolylineSegmentLengthOverrule
{
    internal class PolylineOverrule : DrawableOverrule
    {
        public static string RegAppName { get => "Talraria_PolylineSegmentLength"; }

        public PolylineOverrule()
        {
            Overrule.AddOverrule(RXObject.GetClass(typeof(Polyline)), this, true);
            // The xdata filter means WorldDraw is called only for polylines that carry xdata under
            // RegAppName; Overruling is the global switch for all overrules.
            SetXDataFilter(RegAppName);
            Overrule.Overruling = true;
        }

        public override bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            Polyline pl = (Polyline)drawable;
            TypedValue[] xdata = pl.GetXDataForApplication(RegAppName).AsArray();
            double textHeight = (double)xdata[1].Value;
            int precision = (short)xdata[2].Value;
            string fmt;
            // Builds a fixed-point format from the precision: 2 gives "0.00", so a length of
            // 12.3456 prints as 12.35, while 0 gives "0" and prints 12.
            if (precision == 0)
            {
                fmt = "0";
            }
            else
            {
                fmt = "0.";
                for (int i = 0; i < precision; i++)
                {
                    fmt += "0";
                }
            }
            TextStyle ts = new TextStyle() { FileName = GetTextStyleFileName(), TextSize = textHeight };

            // An open polyline with 4 vertices has 3 segments, and a closed one has 4 including
            // the closing segment. The polyline is drawn here because the method returns true
            // without calling the base drawing.
            int num = (pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1);
            wd.Geometry.Polyline(pl, 0, num);

            Point3d pt;
            Vector3d dir;
            string txt;
            for (int i = 0; i < num; i++)
            {
                // Only Line and Arc come before Coincident in SegmentType, so coincident, point
                // and empty segments get no label.
                if (pl.GetSegmentType(i) < SegmentType.Coincident)
                {
                    pt = Point3d.Origin;
                    dir = Vector3d.XAxis;
                    txt = null;
                    switch (pl.GetSegmentType(i))
                    {
                        case SegmentType.Line:
                            LineSegment3d seg = pl.GetLineSegmentAt(i);
                            pt = seg.MidPoint;
                            dir = seg.Direction;
                            txt = seg.Length.ToString(fmt);
                            break;
                        case SegmentType.Arc:
                            CircularArc3d arc = pl.GetArcSegmentAt(i);
                            double sp = arc.GetParameterOf(arc.StartPoint);
                            double ep = arc.GetParameterOf(arc.EndPoint);
                            pt = arc.EvaluatePoint((sp + ep) / 2);
                            // An arc's label is aligned with its chord from start point to end
                            // point and placed at the parameter halfway along the arc.
                            dir = arc.StartPoint.GetVectorTo(arc.EndPoint).GetNormal();
                            txt = arc.GetLength(sp, ep, 0).ToString(fmt);
                            break;
                    }
                    // Directions that point left are flipped so labels read left to right.
                    if (dir.X < 0)
                    {
                        dir = dir.Negate();
                    }
                    Extents2d box = ts.ExtentsBox(txt, false, false, wd);
                    // Steps back half the text width so the text is centred on the midpoint, then
                    // offsets it by 0.3 of the text height along a perpendicular vector; a height
                    // of 2.5 gives an offset of 0.75.
                    pt -= (dir * (box.MaxPoint.X - box.MinPoint.X)) / 2;
                    pt += dir.GetPerpendicularVector() * (ts.TextSize * 0.3);
                    wd.Geometry.Text(pt, pl.Normal, dir, txt, false, ts);
                }
            }
            return true;
        }

        private static string GetTextStyleFileName()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                TextStyleTableRecord ttr = (TextStyleTableRecord)tr.GetObject(db.Textstyle, OpenMode.ForRead);
                return ttr.FileName;
            }
        }
    }
}
