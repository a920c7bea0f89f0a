// Stand-in for AutoCAD: the members of its .NET API that the plug-in calls, not AutoCAD itself.
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags { UsePickSet }

    /// <summary>
    /// The flags are not stored, so UsePickSet changes nothing here and every command can read the
    /// pickset, where AutoCAD clears the pickset before a command that lacks this flag.
    /// </summary>
    public class CommandMethodAttribute(string name, CommandFlags flags) : Attribute
    {
        public string GlobalName => name;
    }

    public class ExtensionApplicationAttribute(Type type) : Attribute
    {
        public Type Type => type;
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public record RXClass(Type Type);

    public class RXObject
    {
        public static RXClass GetClass(Type type) => new(type);
    }

    public class Overrule
    {
        internal static readonly List<(RXClass Class, Overrule Rule)> Registered = [];
        internal string XDataFilter;

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass rxClass, Overrule overrule, bool addAtHead) =>
            Registered.Insert(addAtHead ? 0 : Registered.Count, (rxClass, overrule));

        public void SetXDataFilter(string appName) => XDataFilter = appName;

        // The overrule that draws this object, or null when it draws itself.
        internal static DrawableOverrule For(DBObject obj) => Overruling
            ? Registered.FirstOrDefault(r => r.Class.Type.IsInstanceOfType(obj) &&
                (r.Rule.XDataFilter == null || obj.GetXDataForApplication(r.Rule.XDataFilter) != null)).Rule as DrawableOverrule
            : null;
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class Drawable
    {
        internal virtual bool Draw(WorldDraw wd) => true;
    }

    public class DrawableOverrule : Overrule
    {
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => drawable.Draw(wd);
    }

    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new();
    }

    // The display: each call prints one line.
    public class WorldGeometry
    {
        /// <summary>
        /// fromIndex is ignored and only the count is printed, where AutoCAD draws that many
        /// segments starting at fromIndex.
        /// </summary>
        public bool Polyline(DatabaseServices.Polyline polyline, int fromIndex, int segments) =>
            Print($"polyline {polyline.Handle}: {segments} segment(s)");

        public bool Text(Point3d position, Vector3d normal, Vector3d direction, string text, bool raw, TextStyle style) =>
            Print($"text \"{text}\" at ({Format(position.X, "F4")},{Format(position.Y, "F4")}) along ({Format(direction.X, "0.####")},{Format(direction.Y, "0.####")})");

        private static bool Print(string line)
        {
            Console.WriteLine(line);
            return true;
        }

        // Rounded, and + 0.0 turns -0 into 0.
        private static string Format(double value, string format) => (Math.Round(value, 4) + 0.0).ToString(format, CultureInfo.InvariantCulture);
    }

    public class TextStyle
    {
        public string FileName { get; set; }
        public double TextSize { get; set; }

        // Every font is taken as fixed-pitch: each character is TextSize wide.
        public Extents2d ExtentsBox(string text, bool bigFontEnabled, bool raw, WorldDraw wd) =>
            new(new(0, 0), new(text.Length * TextSize, TextSize));
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public readonly record struct Point2d(double X, double Y);

    public readonly record struct Point3d(double X, double Y, double Z)
    {
        public static Point3d Origin => new(0, 0, 0);
        public Vector3d GetVectorTo(Point3d point) => new(point.X - X, point.Y - Y, point.Z - Z);
        public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        public static Point3d operator -(Point3d point, Vector3d vector) => point + vector.Negate();
    }

    public readonly record struct Vector3d(double X, double Y, double Z)
    {
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d Negate() => new(-X, -Y, -Z);
        public Vector3d GetNormal() => this / Length;
        // Z x this: a quarter turn to the left in the XY plane.
        public Vector3d GetPerpendicularVector() => new(-Y, X, 0);
        public static Vector3d operator *(Vector3d vector, double factor) => new(vector.X * factor, vector.Y * factor, vector.Z * factor);
        public static Vector3d operator /(Vector3d vector, double divisor) => vector * (1 / divisor);
    }

    public class LineSegment3d(Point3d start, Point3d end)
    {
        public Point3d MidPoint => start + start.GetVectorTo(end) / 2;
        public Vector3d Direction => start.GetVectorTo(end).GetNormal();
        public double Length => start.GetVectorTo(end).Length;
    }

    // The arc of a polyline segment from its bulge: the tangent of a quarter of the included angle,
    // positive counter-clockwise. Parameters are angles swept from StartPoint in the arc's direction.
    public class CircularArc3d
    {
        private readonly Point3d center;
        private readonly double radius, startAngle, sense;

        internal CircularArc3d(Point3d start, Point3d end, double bulge)
        {
            StartPoint = start;
            EndPoint = end;
            Vector3d chord = start.GetVectorTo(end);
            center = start + chord / 2 + chord.GetPerpendicularVector() * ((1 - bulge * bulge) / (4 * bulge));
            radius = chord.Length * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
            startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
            sense = Math.Sign(bulge);
        }

        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }

        public double GetParameterOf(Point3d point) =>
            ((Math.Atan2(point.Y - center.Y, point.X - center.X) - startAngle) * sense % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);

        public Point3d EvaluatePoint(double parameter) =>
            center + new Vector3d(Math.Cos(startAngle + sense * parameter), Math.Sin(startAngle + sense * parameter), 0) * radius;

        public double GetLength(double fromParameter, double toParameter, double tolerance) => radius * Math.Abs(toParameter - fromParameter);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum SegmentType { Line, Arc, Coincident, Point, Empty }

    public readonly record struct ObjectId(Database Database, DBObject Target);

    public readonly record struct TypedValue(int TypeCode, object Value);

    public readonly record struct Extents2d(Point2d MinPoint, Point2d MaxPoint);

    public class ResultBuffer(params TypedValue[] values) : IDisposable
    {
        public TypedValue[] AsArray() => values;
        public void Dispose() { }
    }

    public class Database
    {
        internal readonly List<Polyline> Entities = [];
        internal readonly RegAppTable RegApps = new();
        // The current text style, Standard.
        private readonly TextStyleTableRecord standard = new() { FileName = "txt" };

        public Database() => RegApps.Database = this;

        public double Textsize { get; set; } = 2.5;
        public int Luprec { get; set; } = 4;
        public ObjectId RegAppTableId => new(this, RegApps);
        public ObjectId Textstyle => new(this, standard);
        public TransactionManager TransactionManager { get; } = new();
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new();
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored and the object itself comes back, so changes take effect at once;
        /// AutoCAD opens it for read or write and undoes the changes unless Commit is called.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Target;
        /// <summary>
        /// Does nothing here, where AutoCAD hands the new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public class OpenCloseTransaction : Transaction;

    public class DBObject : Drawable
    {
        internal Database Database;
        // Each application's 1001 entry and its values.
        private readonly Dictionary<string, List<TypedValue>> xdata = [];

        /// <summary>
        /// A no-op here, where AutoCAD reopens a read-opened object for write.
        /// </summary>
        public void UpgradeOpen() { }

        public ResultBuffer GetXDataForApplication(string appName) =>
            xdata.TryGetValue(appName, out List<TypedValue> group) ? new([.. group]) : null;

        // Each application in the buffer replaces what the object had under its name; one with no
        // values removes it.
        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new([.. xdata.Values.SelectMany(group => group)]);
            set
            {
                List<TypedValue> group = null;
                foreach (TypedValue v in value.AsArray())
                {
                    if (v.TypeCode == 1001)
                    {
                        string app = (string)v.Value;
                        // Throws InvalidOperationException here, where AutoCAD throws its own
                        // Runtime.Exception with status eRegAppIdNotFound.
                        xdata[app] = group = Database.RegApps.Has(app) ? [v] : throw new InvalidOperationException("eRegAppIdNotFound: " + app);
                    }
                    else
                    {
                        group.Add(v.TypeCode == 1070 ? new(1070, Convert.ToInt16(v.Value)) : v.TypeCode == 1040 ? new(1040, Convert.ToDouble(v.Value)) : v);
                    }
                }
                foreach (string app in xdata.Where(g => g.Value.Count == 1).Select(g => g.Key).ToList())
                {
                    xdata.Remove(app);
                }
            }
        }
    }

    public class RegAppTable : DBObject
    {
        private readonly HashSet<string> names = [];

        public bool Has(string name) => names.Contains(name);

        /// <summary>
        /// Adds the name with no check that the table is open for write or that the name is new,
        /// where AutoCAD refuses both.
        /// </summary>
        public ObjectId Add(RegAppTableRecord record)
        {
            names.Add(record.Name);
            return new(Database, record);
        }
    }

    public class RegAppTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class TextStyleTableRecord : DBObject
    {
        public string FileName { get; set; }
    }

    // The LWPOLYLINE entity: segment i runs from vertex i to the next, the last of a closed one back to vertex 0.
    public class Polyline : DBObject
    {
        internal readonly List<(Point3d Point, double Bulge)> Vertices = [];
        internal int Handle;

        public bool Closed { get; set; }
        public int NumberOfVertices => Vertices.Count;
        /// <summary>
        /// Always the Z axis here, where AutoCAD returns the polyline's own normal.
        /// </summary>
        public Vector3d Normal => Vector3d.ZAxis;

        private Point3d EndOf(int index) => Vertices[(index + 1) % Vertices.Count].Point;

        public SegmentType GetSegmentType(int index) =>
            Vertices[index].Point == EndOf(index) ? SegmentType.Coincident : Vertices[index].Bulge != 0 ? SegmentType.Arc : SegmentType.Line;

        public LineSegment3d GetLineSegmentAt(int index) => new(Vertices[index].Point, EndOf(index));
        public CircularArc3d GetArcSegmentAt(int index) => new(Vertices[index].Point, EndOf(index), Vertices[index].Bulge);

        internal override bool Draw(WorldDraw wd) => wd.Geometry.Polyline(this, 0, Closed ? NumberOfVertices : NumberOfVertices - 1);
    }
}
