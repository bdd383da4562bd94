/*
 * Stores vector documents in a LiteDB file and hands out integer Ids from an in-memory counter.
 * The constructor opens the database, indexes Id, FkNode, Label and h1 to h6, and seeds the
 * counter from the highest stored Id. StoreEmbedding then replaces or appends documents, and Find
 * filters them. SearchNearest ranks them in memory by cosine similarity through the extension
 * method. Dispose closes the database, after which the other methods can no longer be used.
 */
using System.Linq.Expressions;

using LiteDB;

using QuaraNo.Common.Collections;
using QuaraNo.Common.IO;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing;

public class VectorRepository<T> : IDisposable where T : class, IVectorDocument, new()
{
    /// <summary>
    /// Holds the last Id handed out or seen; new documents without an Id get Counter + 1.
    /// </summary>
    int Counter = 0;
    public VectorRepository(string databaseFullname) : this(databaseFullname, "vectors") { }

    public VectorRepository(string databaseFullname, string collectionName)
    {
        // Only on Windows does the connection string add mode=Exclusive; elsewhere it sets just
        // the file name and upgrade.
        if (OS.Current == QuaraNo.Common.IO.OS.RunningOS.Windows)
        {
            _database = new LiteDatabase(new ConnectionString("Filename=" + databaseFullname + ";upgrade=true;mode=Exclusive"));
        }
        else
        {
            _database = new LiteDatabase(new ConnectionString("Filename=" + databaseFullname + ";upgrade=true"));
        }
        _collection = _database.GetCollection<T>(collectionName, BsonAutoId.ObjectId);
        _collection.EnsureIndex(x => x.Id);
        _collection.EnsureIndex(x => x.FkNode);
        _collection.EnsureIndex(x => x.Label);
        _collection.EnsureIndex(x => x.h1);
        _collection.EnsureIndex(x => x.h2);
        _collection.EnsureIndex(x => x.h3);
        _collection.EnsureIndex(x => x.h4);
        _collection.EnsureIndex(x => x.h5);
        _collection.EnsureIndex(x => x.h6);
        // The Count check avoids calling Max on an empty collection, so a fresh database starts at
        // 0 and its first generated Id is 1.
        Counter = _collection.Count() > 0 ? _collection.Max(m => m.Id).GetValueOrDefault() : 0;
    }

    #region Select

    private LiteDatabase _database { get; set; }
    private ILiteCollection<T> _collection { get; set; }
    #endregion Select

    #region Delete
    public void Delete(uint id) => _collection.DeleteMany(v => v.Id == id);
    public void DeleteAll() => _collection.DeleteAll();
    #endregion Delete

    #region Insert/Update
    public void StoreEmbedding(T document)
    {
        if (document.Id != null)
        {
            // Any stored document with the same Id is removed first, so the insert below replaces
            // it instead of adding a second copy.
            _collection.DeleteMany(v => v.Id == document.Id);
            // Keeps the counter at or past explicit Ids, so later documents without one get no
            // duplicate.
            if (document.Id > Counter)
            {
                Counter = document.Id.Value;
            }
        }
        else
        {
            var id = Interlocked.Increment(ref Counter);
            document.Id = id;
        }
        _collection.Insert(document);
    }
    #endregion Insert/Update

    #region Find
    public virtual int Count() => _collection.Count();
    /// <summary>
    /// The filters cascade: a level is compared only when every earlier level is non-null. Trace:
    /// Find(1, null, 3) matches every document with h1 == 1, because h2 is null and so the h3 value
    /// is never compared.
    /// </summary>
    public virtual List<T>? Find(int? h1, int? h2 = null, int? h3 = null, int? h4 = null, int? h5 = null, int? h6 = null)
    {
        var list = _collection.Find(m => (
                                     h1 == null ||
                                     h1 == m.h1) &&
                                     (h1 == null || (
                                     h2 == null ||
                                     h2 == m.h2)) &&
                                     (h2 == null || (
                                     h3 == null ||
                                     h3 == m.h3)) &&
                                     (h3 == null || (
                                     h4 == null ||
                                     h4 == m.h4)) &&
                                     (h4 == null || (
                                     h5 == null ||
                                     h5 == m.h5)) &&
                                     (h5 == null || (
                                     h6 == null ||
                                     h6 == m.h6)),
                                     0,
                                     int.MaxValue);
        // Results come back sorted by Id.
        return list is null ? null : list.OrderBy(m => m.Id)
                                      .ToList();
    }
    public List<T>? FindAll() => _collection.FindAll().ToList();
    public virtual List<T>? Find(Expression<Func<T, bool>> expression)
    {
        var list = _collection.Find(expression, 0, int.MaxValue);
        return list is null ? null : list.OrderBy(m => m.Id)
                                  .ToList();
    }
    #endregion Find

    #region Search

    /// <summary>
    /// Every document is loaded and scored in memory; each document appears at most once, ranked by
    /// its best chunk at or above the threshold, with at most topK returned.
    /// </summary>
    public List<T>? SearchNearest(float[] queryVector, int topK = 5, float? threshold = 0.5f) => _collection.FindAll()
                                                                                                  .SearchNearest(queryVector,
                                                                                                                 topK: topK,
                                                                                                                 threshold: threshold)
                                                                                                  .ToList();

    #endregion Search
    public virtual void Dispose()
    {
        // The collection is cleared and the database is disposed and cleared under one lock; a
        // second Dispose call finds _database null and does nothing.
        lock (this)
        {
            _collection = null;
            _database?.Dispose();
            _database = null;
        }
    }
}
