/*
 * Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices): an in-memory
 * Database with block, layer and linetype tables, lines and block references, and
 * transactions that commit, or on Dispose roll back the objects they added and the erasures they
 * made. A drawing is saved as a plain text listing of its entities: the DWG format is not rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum DwgVersion { AC1032 = 33 }
    public enum FindFileHint { Default = 0 }
    public enum LispDataType { None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005, ObjectId = 5006, Point3d = 5009, Int32 = 5010, Nil = 5019 }

    public struct TypedValue
    {
        /// <summary>
        /// The type code is not kept. AutoCAD's TypedValue stores it and exposes it as TypeCode
        /// beside the value, but this stub has no TypeCode.
        /// </summary>
        public TypedValue(int typeCode, object value) { Value = value; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IDisposable
    {
        readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) { values.Add(value); }
        public TypedValue[] AsArray() => values.ToArray();
        public void Dispose() { }
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Names one object of any open database; OldIdPtr is the same number as a pointer.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        readonly long value;
        internal ObjectId(long value) { this.value = value; }
        public ObjectId(IntPtr oldId) { value = oldId.ToInt64(); }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => value == 0;
        public IntPtr OldIdPtr => new IntPtr(value);
        internal DBObject Object => DBObject.Find(value);
        public bool IsErased => Object == null || Object.IsErased;
        public Database Database => Object?.Database;
        public Handle Handle => Object?.Handle ?? default(Handle);
        public bool Equals(ObjectId other) => value == other.value;
        public override bool Equals(object other) => other is ObjectId id && Equals(id);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.value == b.value;
        public static bool operator !=(ObjectId a, ObjectId b) => a.value != b.value;
        public override string ToString() => "(" + value + ")";
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddExtents(Extents3d other)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, other.MinPoint.X), Math.Min(MinPoint.Y, other.MinPoint.Y), Math.Min(MinPoint.Z, other.MinPoint.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, other.MaxPoint.X), Math.Max(MaxPoint.Y, other.MaxPoint.Y), Math.Max(MaxPoint.Z, other.MaxPoint.Z));
        }
    }

    public abstract class DBObject : Drawable, IDisposable
    {
        static readonly Dictionary<long, DBObject> registry = new Dictionary<long, DBObject>();
        static long lastId;
        internal static DBObject Find(long id) { lock (registry) return registry.TryGetValue(id, out DBObject found) ? found : null; }

        public ObjectId ObjectId { get; private set; }
        public Handle Handle { get; private set; }
        public ObjectId OwnerId { get; private set; }
        public Database Database { get; private set; }
        public bool IsErased { get; internal set; }

        /// <summary>Makes the object resident: it gets an id and a handle, and the open transaction records it.</summary>
        internal void Attach(Database database, ObjectId owner)
        {
            if (!ObjectId.IsNull) throw new Exception(ErrorStatus.InvalidInput, "The object is already in a database.");
            lock (registry) { ObjectId = new ObjectId(++lastId); registry.Add(lastId, this); }
            Database = database; OwnerId = owner; Handle = new Handle(database.NextHandle());
            database.Index(this);
            database.TransactionManager.TopTransaction?.added.Add(this);
        }

        /// <summary>Undoes Attach when a transaction rolls back.</summary>
        internal virtual void Detach()
        {
            if (OwnerId.Object is BlockTableRecord block) block.entities.Remove((Entity)this);
            if (OwnerId.Object is SymbolTable table) table.records.Remove((SymbolTableRecord)this);
            IsErased = true;
        }

        public void Erase()
        {
            if (IsErased) return;
            IsErased = true;
            Database?.TransactionManager.TopTransaction?.erased.Add(this);
        }

        /// <summary>A copy that belongs to no database until it is appended.</summary>
        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null; copy.OwnerId = ObjectId.Null; copy.Database = null; copy.IsErased = false;
            return copy;
        }

        public void Dispose() { }
    }

    public abstract class Entity : DBObject
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public short ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, value); }
        public ObjectId LayerId { get; set; }
        public ObjectId LinetypeId { get; set; }
        public double LinetypeScale { get; set; } = 1;

        /// <summary>Database used to look up names before the entity is appended.</summary>
        Database Home => Database ?? HostApplicationServices.WorkingDatabase;

        public string Layer
        {
            get => (LayerId.Object as SymbolTableRecord)?.Name ?? "0";
            set => LayerId = ((SymbolTable)Home.LayerTableId.Object)[value];
        }

        public string Linetype => (LinetypeId.Object as SymbolTableRecord)?.Name ?? "ByLayer";

        public void SetDatabaseDefaults() { SetDatabaseDefaults(HostApplicationServices.WorkingDatabase); }

        /// <summary>
        /// This always sets layer "0", linetype ByLayer, colour ByLayer and scale 1. AutoCAD's
        /// SetDatabaseDefaults takes the database's current layer, linetype, colour and linetype
        /// scale instead.
        /// </summary>
        public void SetDatabaseDefaults(Database database)
        {
            LayerId = ((SymbolTable)database.LayerTableId.Object)["0"];
            LinetypeId = ((SymbolTable)database.LinetypeTableId.Object)["ByLayer"];
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            LinetypeScale = 1;
        }

        public abstract void TransformBy(Matrix3d transform);
        public abstract Extents3d GeometricExtents { get; }
        internal abstract string Describe();
    }

    public abstract class Curve : Entity
    {
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double value);
        public abstract Curve GetOrthoProjectedCurve(Plane plane);
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public override double StartParam => 0;
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double value) =>
            Length == 0 ? StartPoint : StartPoint + (EndPoint - StartPoint).GetNormal() * value;
        public override Curve GetOrthoProjectedCurve(Plane plane)
        {
            var line = (Line)Clone();
            line.StartPoint = plane.Project(StartPoint); line.EndPoint = plane.Project(EndPoint);
            return line;
        }
        public override void TransformBy(Matrix3d transform) { StartPoint = StartPoint.TransformBy(transform); EndPoint = EndPoint.TransformBy(transform); }
        public override Extents3d GeometricExtents => new Extents3d(StartPoint, StartPoint).With(EndPoint);
        internal override string Describe() => "LINE from " + Text.Point(StartPoint) + " to " + Text.Point(EndPoint);
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(position - Definition.Origin);
        }
        public ObjectId BlockTableRecord { get; }
        BlockTableRecord Definition => (BlockTableRecord)BlockTableRecord.Object;
        /// <summary>Maps the definition into the drawing: its base point (Origin) goes to Position.</summary>
        public Matrix3d BlockTransform { get; set; }
        public Point3d Position => Definition.Origin.TransformBy(BlockTransform);
        /// <summary>
        /// This is always false, and the dynamic record is always the plain block record. AutoCAD
        /// reports true for references to dynamic blocks.
        /// </summary>
        public bool IsDynamicBlock => false;
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public string Name => Definition.Name;
        public override void TransformBy(Matrix3d transform) { BlockTransform = transform * BlockTransform; }
        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d? extents = null;
                foreach (Entity entity in Definition.entities.Where(e => !e.IsErased))
                {
                    var copy = (Entity)entity.Clone(); copy.TransformBy(BlockTransform);
                    Extents3d next = copy.GeometricExtents;
                    if (extents == null) extents = next; else { Extents3d grown = extents.Value; grown.AddExtents(next); extents = grown; }
                }
                return extents ?? throw new Exception(ErrorStatus.InvalidInput, "The block is empty.");
            }
        }
        internal override string Describe() => "INSERT " + Name + " at " + Text.Point(Position);
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsDependent => Name != null && Name.Contains("|");
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        internal readonly List<Entity> entities = new List<Entity>();
        public Point3d Origin { get; set; }
        public bool IsLayout => Name == "*Model_Space" || Name == "*Paper_Space";
        /// <summary>
        /// This is always false because the stub has no external references. AutoCAD marks blocks
        /// attached from external references this way.
        /// </summary>
        public bool IsFromExternalReference => false;
        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Exception(ErrorStatus.InvalidInput, "The block is not in a database.");
            if (entity.LayerId.IsNull) entity.LayerId = ((SymbolTable)Database.LayerTableId.Object)["0"];
            if (entity.LinetypeId.IsNull) entity.LinetypeId = ((SymbolTable)Database.LinetypeTableId.Object)["ByLayer"];
            entity.Attach(Database, ObjectId);
            entities.Add(entity);
            return entity.ObjectId;
        }
        /// <summary>Walks a copy of the list, so erasing entities inside the loop is safe; erased ones are skipped.</summary>
        public IEnumerator GetEnumerator() => entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
    }

    public class LayerTableRecord : SymbolTableRecord { }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        /// <summary>
        /// This is fixed and read-only here. In AutoCAD each text style stores its own font file
        /// name, and that name can be set.
        /// </summary>
        public string FileName { get; } = "txt";
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        internal double[] dashes = new double[0];
        public int NumDashes => dashes.Length;
        public double DashLengthAt(int index) => dashes[index];
        /// <summary>The stand-in loads dash patterns only, so no dash carries a shape or text.</summary>
        public ObjectId ShapeStyleAt(int index) => ObjectId.Null;
        public int ShapeNumberAt(int index) => 0;
        public double ShapeRotationAt(int index) => 0;
        public double ShapeScaleAt(int index) => 1;
        public Vector2d ShapeOffsetAt(int index) => new Vector2d(0, 0);
    }

    /// <summary>
    /// View direction, target, twist and perspective are fixed to a plain top view and have no
    /// setters. AutoCAD stores these values for each view.
    /// </summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public Vector3d ViewDirection { get; } = Vector3d.ZAxis;
        public Point3d Target { get; } = Point3d.Origin;
        public double ViewTwist { get; }
        public bool PerspectiveEnabled { get; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();
        int anonymous;
        SymbolTableRecord Find(string name) => records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Exception(ErrorStatus.KeyNotFound, "No record named " + name + ".");
        /// <summary>A name of "*U" is anonymous and gets a number, as *U1, *U2, ...</summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            if (record.Name == "*U") record.Name = "*U" + (++anonymous);
            // Only empty and duplicate names are refused here. AutoCAD also rejects names that
            // hold characters a symbol name may not contain.
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name)) throw new Exception(ErrorStatus.DuplicateRecordName, "Duplicate or empty name: " + record.Name);
            record.Attach(Database, ObjectId);
            records.Add(record);
            return record.ObjectId;
        }
        public IEnumerator GetEnumerator() => records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        /// <summary>
        /// Entries carry no key here. AutoCAD's DBDictionaryEntry pairs a string key with the id.
        /// </summary>
        public DBDictionaryEntry(ObjectId value) { Value = value; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal readonly List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();
        public IEnumerator GetEnumerator() => entries.Where(e => !e.Value.IsErased).ToList().GetEnumerator();
    }

    public class Layout : DBObject
    {
        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public bool ModelType => TabOrder == 0;
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }

    public class Transaction : IDisposable
    {
        readonly TransactionManager manager;
        internal readonly List<DBObject> added = new List<DBObject>();
        internal readonly List<DBObject> erased = new List<DBObject>();
        bool ended;
        internal Transaction(TransactionManager manager) { this.manager = manager; }

        /// <summary>
        /// The open mode is ignored and the live object is returned, so an object opened ForRead
        /// can still be changed. AutoCAD throws eNotOpenForWrite when an object opened for read is
        /// modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
            DBObject found = id.Object;
            if (found == null || found.IsErased) throw new Exception(ErrorStatus.WasErased);
            return found;
        }

        /// <summary>
        /// The add flag is not read and nothing is recorded here, because Attach already listed the
        /// object with the top transaction. In AutoCAD this call is what puts a newly appended
        /// object under the transaction's control.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject value, bool add)
        {
            if (value.ObjectId.IsNull) throw new Exception(ErrorStatus.NullObjectId, "Append the object to its owner first.");
        }

        /// <summary>An inner transaction hands its changes to the outer one, which can still roll them back.</summary>
        public void Commit()
        {
            if (ended) return;
            Transaction outer = manager.Pop(this);
            if (outer != null) { outer.added.AddRange(added); outer.erased.AddRange(erased); }
            ended = true;
        }

        /// <summary>
        /// Rollback only brings back erased objects and detaches added ones. Property changes made
        /// to existing objects during the transaction stay, whereas an AutoCAD abort undoes those
        /// too.
        /// </summary>
        public void Dispose()
        {
            if (ended) return;
            manager.Pop(this);
            foreach (DBObject value in Enumerable.Reverse(erased)) value.IsErased = false;
            foreach (DBObject value in Enumerable.Reverse(added)) value.Detach();
            ended = true;
        }
    }

    public class TransactionManager
    {
        readonly List<Transaction> open = new List<Transaction>();
        public Transaction StartTransaction() { var transaction = new Transaction(this); open.Add(transaction); return transaction; }
        /// <summary>
        /// This returns an ordinary transaction pushed on the same stack, so it becomes
        /// TopTransaction and receives the objects attached while it is open. AutoCAD keeps an
        /// open-close transaction apart from the manager's stack.
        /// </summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
        public Transaction TopTransaction => open.LastOrDefault();
        internal Transaction Pop(Transaction transaction) { open.Remove(transaction); return TopTransaction; }
    }

    public class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> byHandle = new Dictionary<long, DBObject>();
        long lastHandle;
        internal long NextHandle() => ++lastHandle;
        internal void Index(DBObject value) { byHandle[value.Handle.Value] = value; }

        /// <summary>
        /// Both arguments are ignored and a default drawing is always built. In AutoCAD,
        /// buildDefaultDrawing false gives an empty database meant to have a drawing read into it.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            BlockTableId = Table(new BlockTable()); LayerTableId = Table(new LayerTable());
            LinetypeTableId = Table(new LinetypeTable());
            CurrentSpaceId = Add(BlockTableId, new BlockTableRecord { Name = "*Model_Space" });
            Add(BlockTableId, new BlockTableRecord { Name = "*Paper_Space" });
            Add(LayerTableId, new LayerTableRecord { Name = "0" });
            foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" }) Add(LinetypeTableId, new LinetypeTableRecord { Name = name });
            var layouts = new DBDictionary();
            layouts.Attach(this, ObjectId.Null);
            LayoutDictionaryId = layouts.ObjectId;
            foreach (string name in new[] { "Model", "Layout1", "Layout2" })
            {
                var layout = new Layout { LayoutName = name, TabOrder = layouts.entries.Count };
                layout.Attach(this, LayoutDictionaryId);
                layouts.entries.Add(new DBDictionaryEntry(layout.ObjectId));
            }
        }

        ObjectId Table(SymbolTable table) { table.Attach(this, ObjectId.Null); return table.ObjectId; }
        ObjectId Add(ObjectId table, SymbolTableRecord record) => ((SymbolTable)table.Object).Add(record);

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public string Filename { get; private set; } = "";
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>
        /// createIfNotFound and identifier are not read, so an unknown handle always throws
        /// KeyNotFound, and so does the handle of an erased object. AutoCAD can create an id for an
        /// unknown handle when asked to.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        {
            if (byHandle.TryGetValue(handle.Value, out DBObject found) && !found.IsErased) return found.ObjectId;
            throw new Exception(ErrorStatus.KeyNotFound, "No object with handle " + handle + ".");
        }

        /// <summary>Reads one linetype, by name, from a .lin file found on the support path.</summary>
        public void LoadLineTypeFile(string name, string fileName)
        {
            var table = (SymbolTable)LinetypeTableId.Object;
            if (table.Has(name)) throw new Exception(ErrorStatus.DuplicateRecordName, "Linetype " + name + " is already loaded.");
            string[] lines = File.ReadAllLines(HostApplicationServices.Current.FindFile(fileName, this, FindFileHint.Default));
            for (int i = 0; i + 1 < lines.Length; i++)
            {
                string[] header = lines[i].Split(new[] { ',' }, 2);
                if (!header[0].StartsWith("*") || !string.Equals(header[0].Substring(1).Trim(), name, StringComparison.OrdinalIgnoreCase)) continue;
                // Only the numbers after the alignment field are parsed, so a complex linetype
                // with text or shape elements fails in double.Parse. The description after the
                // header's comma is dropped. The name "*" is matched literally rather than as
                // AutoCAD's wildcard, which loads every linetype in the file.
                string[] pattern = lines[i + 1].Split(',');
                table.Add(new LinetypeTableRecord { Name = header[0].Substring(1).Trim(),
                    dashes = pattern.Skip(1).Select(value => double.Parse(value.Trim(), CultureInfo.InvariantCulture)).ToArray() });
                return;
            }
            throw new Exception(ErrorStatus.KeyNotFound, "Linetype " + name + " is not in " + fileName + ".");
        }

        /// <summary>A new drawing whose model space holds copies of the block's entities, with the blocks, layers and linetypes they use.</summary>
        public Database Wblock(ObjectId blockId)
        {
            var target = new Database(true, true);
            target.CopyEntities((BlockTableRecord)blockId.Object, (BlockTableRecord)target.CurrentSpaceId.Object);
            return target;
        }

        void CopyEntities(BlockTableRecord source, BlockTableRecord into)
        {
            foreach (Entity entity in source.entities.Where(e => !e.IsErased))
            {
                var copy = (Entity)entity.Clone();
                copy.LayerId = Record(LayerTableId, entity.LayerId, () => new LayerTableRecord());
                copy.LinetypeId = Record(LinetypeTableId, entity.LinetypeId, () => new LinetypeTableRecord { dashes = ((LinetypeTableRecord)entity.LinetypeId.Object).dashes });
                if (copy is BlockReference reference)
                {
                    var definition = (BlockTableRecord)reference.BlockTableRecord.Object;
                    bool known = ((SymbolTable)BlockTableId.Object).Has(definition.Name);
                    ObjectId id = Record(BlockTableId, reference.BlockTableRecord, () => new BlockTableRecord { Origin = definition.Origin });
                    if (!known) CopyEntities(definition, (BlockTableRecord)id.Object);
                    copy = new BlockReference(Point3d.Origin, id) { BlockTransform = reference.BlockTransform, Color = copy.Color, LayerId = copy.LayerId, LinetypeId = copy.LinetypeId };
                }
                into.AppendEntity(copy);
            }
        }

        /// <summary>The record of this drawing with the source record's name, made when missing.</summary>
        ObjectId Record(ObjectId table, ObjectId source, Func<SymbolTableRecord> create)
        {
            string name = ((SymbolTableRecord)source.Object).Name;
            var records = (SymbolTable)table.Object;
            if (records.Has(name)) return records[name];
            SymbolTableRecord record = create(); record.Name = name;
            return records.Add(record);
        }

        /// <summary>Writes a plain text listing of every block and its entities, not a DWG file.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var text = new StringBuilder("BrineRo stand-in drawing listing, " + version + Environment.NewLine);
            foreach (ObjectId id in (SymbolTable)BlockTableId.Object)
            {
                var block = (BlockTableRecord)id.Object;
                if (block.Name == "*Paper_Space") continue;
                text.AppendLine("BLOCK " + block.Name + " origin " + Text.Point(block.Origin));
                foreach (ObjectId entityId in block)
                {
                    var entity = (Entity)entityId.Object;
                    text.AppendLine("  " + entity.Describe() + " layer " + entity.Layer + " color " + entity.Color + " linetype " + entity.Linetype);
                }
            }
            File.WriteAllText(fileName, text.ToString());
            Filename = Path.GetFullPath(fileName);
        }

        public void Dispose() { }
    }

    public class HostApplicationServices
    {
        internal HostApplicationServices() { }
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        static Database working;
        public static Database WorkingDatabase
        {
            get => working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => working = value;
        }

        /// <summary>Looks in the drawing's folder, the current folder and the stand-in's own folder.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            // The support file search path and the hint are not used, unlike AutoCAD's FindFile.
            var folders = new[] { string.IsNullOrEmpty(database?.Filename) ? null : Path.GetDirectoryName(database.Filename), Environment.CurrentDirectory, Path.GetDirectoryName(typeof(Database).Assembly.Location) };
            foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f)))
            {
                string path = Path.Combine(folder, fileName);
                if (File.Exists(path)) return Path.GetFullPath(path);
            }
            throw new Exception(ErrorStatus.FileNotFound, "File not found: " + fileName);
        }
    }

    static class Text
    {
        internal static string Point(Point3d p) => string.Format(CultureInfo.InvariantCulture, "{0:0.######},{1:0.######},{2:0.######}", p.X, p.Y, p.Z);
        internal static Extents3d With(this Extents3d extents, Point3d p) { extents.AddExtents(new Extents3d(p, p)); return extents; }
    }
}
