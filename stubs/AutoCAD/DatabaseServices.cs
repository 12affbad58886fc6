// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): a drawing database with symbol tables,
// model space and transactions, as AutoBeam uses them; not Autodesk's code. Curves are in Curves.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public readonly struct ObjectId
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = handle;
        }

        public static ObjectId Null => default;
        public bool IsNull => Database == null;
        internal Database Database { get; }
        internal long Handle { get; }

        public override string ToString() => IsNull ? "(null)" : $"({Handle})";
    }

    public sealed class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        /// <summary>A new empty drawing: layer "0", model space and the text style "Standard".</summary>
        public Database(string filename)
        {
            Filename = filename;
            TransactionManager = new TransactionManager();
            var layers = new LayerTable();
            LayerTableId = Register(layers);
            layers.Add(new LayerTableRecord { Name = "0" });
            var blocks = new BlockTable();
            BlockTableId = Register(blocks);
            // Only model space is created in this stub; a new AutoCAD drawing also has the
            // paper-space block *Paper_Space.
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var styles = new TextStyleTable();
            TextStyleTableId = Register(styles);
            styles.Add(new TextStyleTableRecord { Name = "Standard" });
        }

        public string Filename { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public TransactionManager TransactionManager { get; }

        internal ObjectId Register(DBObject value)
        {
            if (!value.ObjectId.IsNull)
            {
                throw new InvalidOperationException("对象已在图形数据库中。");
            }

            var id = new ObjectId(this, _nextHandle++);
            _objects.Add(id.Handle, value);
            value.ObjectId = id;
            return id;
        }

        internal DBObject Find(ObjectId id) => _objects[id.Handle];
    }

    public static class HostApplicationServices
    {
        public static Database? WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    /// <summary>Objects are edited in place: a transaction that is not committed leaves its changes in the drawing.</summary>
    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// mode is ignored in this stub, so an object opened ForRead can still be changed; AutoCAD
        /// raises an error when an object not open for write is modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull)
            {
                throw new ArgumentException("ObjectId 为空。", nameof(id));
            }

            var value = id.Database.Find(id);
            if (value.IsErased)
            {
                throw new InvalidOperationException("对象已删除：" + id);
            }

            return value;
        }

        public void AddNewlyCreatedDBObject(DBObject value, bool add)
        {
            if (add && value.ObjectId.IsNull)
            {
                throw new InvalidOperationException("新对象尚未加入图形数据库。");
            }
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        public bool IsErased { get; private set; }

        /// <summary>
        /// This does nothing in this stub, because open modes are not tracked; in AutoCAD it
        /// switches a read-open object to write.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        public void Erase() => IsErased = true;

        public void Dispose()
        {
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 256);

        /// <summary>A copy of this entity that is not in any database.</summary>
        public object Clone()
        {
            var copy = (Entity)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy.OnCloned();
            return copy;
        }

        protected virtual void OnCloned()
        {
        }
    }

    public sealed class DBText : Entity
    {
        public string TextString { get; set; } = string.Empty;
        public Point3d Position { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = string.Empty;
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<Entity> _entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            var id = ObjectId.Database.Register(entity);
            _entities.Add(entity);
            return id;
        }

        /// <summary>The ids of the entities that are not erased, in drawing order.</summary>
        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(x => !x.IsErased).Select(x => x.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();

        public ObjectId this[string name] => _records.FirstOrDefault(x => Same(x.Name, name))?.ObjectId
            ?? throw new KeyNotFoundException("符号表中没有：" + name);

        public bool Has(string name) => _records.Any(x => Same(x.Name, name));

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name))
            {
                throw new ArgumentException("符号表中已有同名记录：" + record.Name);
            }

            var id = ObjectId.Database.Register(record);
            _records.Add(record);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _records.Select(x => x.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class LayerTable : SymbolTable
    {
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    public sealed class TextStyleTable : SymbolTable
    {
    }
}
