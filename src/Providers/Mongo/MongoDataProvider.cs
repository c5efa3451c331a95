/*
 * Implements a generic MongoDB data provider for documents of type T, stored in the collection
 * named at construction. Every operation looks the collection up again through the context's
 * database, so the provider holds only the context and the collection name. Reads build one LINQ
 * query through a shared worker that filters, then sorts, then skips and takes, with an optional
 * projection at the end. A separate path takes the sort order as a string and runs it through
 * dynamic LINQ. Inserts turn duplicate-key errors into ProviderDuplicateKeyException, and index
 * creation drops and recreates an index whose definition conflicts.
 */
namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
  using MongoDB.Bson;
  using MongoDB.Bson.Serialization.IdGenerators;
  using MongoDB.Driver;
  using MongoDB.Driver.Linq;
  using NationalInstruments.Skyline.DataStore.Core;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Dynamic.Core;
  using System.Linq.Expressions;
  using System.Threading.Tasks;

  public class MongoDataProvider<T>
    : ISelectableDataProvider<T> where T : class
  {
    // Mongo error code names for conflicting index definitions
    // https://docs.mongodb.com/manual/reference/method/db.collection.createIndex/#options-for-all-index-types
    // https://github.com/mongodb/mongo/blob/master/src/mongo/base/error_codes.yml
    private static readonly List<string> _indexConflictCodeNames = new List<string> { "IndexOptionsConflict", "IndexKeySpecsConflict" };

    protected IMongoDataContext Context { get; }
    protected string DocumentName { get; }

    public MongoDataProvider(IMongoDataContext context, string documentName)
    {
      this.Context = context;
      this.DocumentName = documentName;
    }

    /// <summary>
    /// The registrar, when given, is run once here, before any operation on this instance.
    /// </summary>
    public MongoDataProvider(IMongoDataContext context, string documentName, IBsonDataModelRegistrar modelRegistrar)
      : this(context, documentName)
    {
      if (modelRegistrar != null)
      {
        modelRegistrar.RegisterModel();
      }
    }

    /// <summary>
    /// Creates/Updates a set of indexes
    /// </summary>
    public async Task CreateOrUpdateIndexes(IEnumerable<IndexSpecification<T>> indexSpecifications)
    {
      // An empty set returns at once; otherwise each specification is converted lazily and its
      // index is created in order, each awaited before the next starts.
      if (!indexSpecifications.Any()) { return; }
      var mongoIndexSpecifications = indexSpecifications.Select(i => new MongoIndexSpecification<T>(i));

      foreach (var indexSpecification in mongoIndexSpecifications)
      {
        var createIndexOptions = new CreateIndexOptions
        {
          Name = indexSpecification.Name,
          Unique = indexSpecification.Unique
        };

        var createIndexModel = new CreateIndexModel<T>(indexSpecification.KeysDefinition, createIndexOptions);
        await CreateOrUpdateIndex(createIndexModel);
      }
    }

    /// <summary>
    /// On a conflict the index is dropped and recreated by name with blocking calls, so the index
    /// is briefly missing. A failure in DropOne or CreateOne reaches the caller.
    /// </summary>
    private async Task CreateOrUpdateIndex(CreateIndexModel<T> createIndexModel)
    {
      try
      {
        await this.Collection.Indexes.CreateOneAsync(createIndexModel);
      }
      catch (MongoCommandException mongoCommandException)
      {
        // Only a conflicting definition under the same name is rebuilt by dropping and recreating
        // it. Any other command error is thrown on to the caller.
        if (this.IsCommandExceptionForIndexConflict(mongoCommandException))
        {
          this.Collection.Indexes.DropOne(createIndexModel.Options.Name);
          this.Collection.Indexes.CreateOne(createIndexModel);
        }
        else
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Matches the server's error code name against the conflict list, so a conflict is recognised
    /// only when the driver fills in CodeName.
    /// </summary>
    private bool IsCommandExceptionForIndexConflict(MongoCommandException mongoCommandException)
    {
      return _indexConflictCodeNames.Contains(mongoCommandException.CodeName);
    }

    /// <summary>
    /// Fetched from the database on each access rather than cached.
    /// </summary>
    protected IMongoCollection<T> Collection
    {
      get
      {
        return this.Context.Database.GetCollection<T>(this.DocumentName);
      }
    }

    /// <summary>
    /// A duplicate key is reported with no processed items and the new item as the only duplicate.
    /// Other write errors are wrapped with the driver exception as the inner exception.
    /// </summary>
    public virtual async Task Insert(T newItem)
    {
      try
      {
        await this.Collection.InsertOneAsync(newItem);
      }
      catch (MongoWriteException e)
      {
        if (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
        {
          throw new ProviderDuplicateKeyException<T>(e.Message, Enumerable.Empty<T>(), Enumerable.Repeat(newItem,1));
        }
        throw new InvalidOperationException(e.Message, e);
      }
    }

    /// <summary>
    /// Ordered inserts stop at the first failed document, so the loop retries the remainder past
    /// each duplicate. Example with five items where the one at index 2 is a duplicate: items 0 and
    /// 1 go to processed, item 2 to duplicates, the first three are removed, and the next pass
    /// inserts items 3 and 4.
    /// </summary>
    public virtual async Task Insert(IEnumerable<T> newItems)
    {
      var unprocessedItems = new List<T>(newItems);
      var processedItems = new List<T>();
      var duplicateItems = new List<T>();

      // An empty input never reaches the server and returns without error.
      while (unprocessedItems.Any())
      {
        try
        {
          await this.Collection.InsertManyAsync(unprocessedItems, new InsertManyOptions { IsOrdered = true });
          processedItems.AddRange(unprocessedItems);
          unprocessedItems.RemoveAll(t => true);
        }
        catch (MongoBulkWriteException e)
        {
          // Only the first duplicate-key error is used; with an ordered insert the server stops
          // after the first failure.
          var duplicateKeyError = e.WriteErrors.FirstOrDefault(t => t.Category == ServerErrorCategory.DuplicateKey);

          if (duplicateKeyError != null)
          {
            var duplicateItem = unprocessedItems.ElementAt(duplicateKeyError.Index);
            duplicateItems.Add(duplicateItem);
            var processedItemsInIteration = unprocessedItems.Take(duplicateKeyError.Index);
            processedItems.AddRange(processedItemsInIteration);
            // Removes the inserted prefix and the duplicate itself, hence Index + 1.
            unprocessedItems.RemoveRange(0, duplicateKeyError.Index + 1);
          }
          else
          {
            // A non-duplicate error ends the whole call, and the items inserted in earlier passes
            // are not reported to the caller.
            throw new InvalidOperationException(e.Message, e);
          }
        }
      }

      // Raised only after every item has been tried, so the exception lists both what was stored
      // and what was rejected.
      if (duplicateItems.Any())
      {
        throw new ProviderDuplicateKeyException<T>("Multiple entries failed to be created because the unique keys already exist", processedItems, duplicateItems);
      }
    }

    /// <summary>
    /// Each checked overload rejects null arguments and then passes null for any step it leaves
    /// out, which GetWorkerImpl treats as skipping that step.
    /// </summary>
    public virtual async Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match)
    {
      if (match == null)
      {
        throw new ArgumentNullException(nameof(match));
      }

      return await GetWorker(match, null, null);
    }

    public virtual async Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy)
    {
      if (match == null)
      {
        throw new ArgumentNullException(nameof(match));
      }

      if (orderBy == null)
      {
        throw new ArgumentNullException(nameof(orderBy));
      }

      return await GetWorker(match, orderBy, null);
    }

    public virtual async Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match, PaginationQuery pagination)
    {
      if (match == null)
      {
        throw new ArgumentNullException(nameof(match));
      }

      if (pagination == null)
      {
        throw new ArgumentNullException(nameof(pagination));
      }

      return await GetWorker(match, null, pagination);
    }

    public virtual async Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination)
    {
      if (match == null)
      {
        throw new ArgumentNullException(nameof(match));
      }

      if (orderBy == null)
      {
        throw new ArgumentNullException(nameof(orderBy));
      }

      if (pagination == null)
      {
        throw new ArgumentNullException(nameof(pagination));
      }

      return await GetWorker(match, orderBy, pagination);
    }

    /// <summary>
    /// Builds the query lazily; nothing runs on the server until the list is read.
    /// </summary>
    private IMongoQueryable<T> GetWorkerImpl(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination)
    {
      var result = this.Collection.AsQueryable().Where(match);

      if (orderBy != null)
      {
        result = orderBy.OrderDescending ? result.OrderByDescending(orderBy.OrderBy) : result.OrderBy(orderBy.OrderBy);
      }

      if (pagination != null)
      {
        // Skip is raised to at least DefaultSkip, so a value below it is replaced by DefaultSkip.
        var skip = Math.Max(PaginationQuery.DefaultSkip, pagination.Skip);
        result = result.Skip(skip);

        // A Take at or below DefaultTake adds no limit, so every document after the skip is
        // returned.
        if (pagination.Take > PaginationQuery.DefaultTake)
        {
          result = result.Take(pagination.Take);
        }
      }
      return result;
    }

    private Task<List<T>> GetWorker(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination)
    {
      var query = GetWorkerImpl(match, orderBy, pagination);
      return query.ToListAsync();
    }

    /// <summary>
    /// The projection is applied after filtering, sorting and paging, so those steps work on the
    /// full document.
    /// </summary>
    private Task<List<TResult>> SelectableGetWorker<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination, Expression<Func<T, TResult>> selector)
    {
      var query = GetWorkerImpl(match, orderBy, pagination).Select(selector);
      return query.ToListAsync();
    }

    public virtual async Task<IEnumerable<T>> GetAll()
    {
      var filter = Builders<T>.Filter.Empty;
      return await this.Collection
        .Find(filter)
        .ToListAsync();
    }

    /// <summary>
    /// Removes every matching document and returns how many the server deleted.
    /// </summary>
    public virtual async Task<long> Delete(Expression<Func<T, bool>> match)
    {
      var result = await this.Collection.DeleteManyAsync(match);
      return result.DeletedCount;
    }

    public virtual Task<long> Count(Expression<Func<T, bool>> match)
    {
      return this.Collection.CountDocumentsAsync(match);
    }

    public virtual Task<long> CountAll()
    {
      var filter = Builders<T>.Filter.Empty;
      return this.Collection.CountDocumentsAsync(filter);
    }

    /// <summary>
    /// Unlike CreateOrUpdateIndex, this blocking call has no conflict handling; a driver exception
    /// goes straight to the caller.
    /// </summary>
    protected void CreateIndex(MongoIndexSpecification<T> index)
    {
      this.Collection.Indexes.CreateOne(new CreateIndexModel<T>(index.KeysDefinition,
        new CreateIndexOptions
        {
          Name = index.Name,
          Unique = index.Unique
        }));
    }

    public virtual async Task<long> Update(Expression<Func<T, bool>> match, Changes<T> changes)
    {
      if (match == null)
      {
        throw new ArgumentNullException(nameof(match));
      }

      // An empty change set is rejected before any server call.
      if (!changes.Any())
      {
        throw new ArgumentNullException(nameof(changes));
      }

      var mongoUpdateDef = changes.AsMongoUpdateDefinition();
      var result = await this.Collection.UpdateManyAsync(match, mongoUpdateDef);
      // ModifiedCount leaves out documents that matched but already held the new values, so it can
      // be lower than the number matched.
      return result.ModifiedCount;
    }

    /// <summary>
    /// Runs an update pipeline with a single $addFields stage on every matching document. A null
    /// field or value becomes an empty string, and the value goes into an aggregation expression,
    /// where a string starting with $ is read as a field path.
    /// </summary>
    public virtual async Task<long> AddField(Expression<Func<T, bool>> match, string field, string value)
    {
      var addFieldsStage = new BsonDocument("$addFields", new BsonDocument(field ?? string.Empty, value ?? string.Empty));
      var pipeline = new EmptyPipelineDefinition<T>().AppendStage<T, T, T>(addFieldsStage);
      var addFieldsPipeline = new PipelineUpdateDefinition<T>(pipeline);

      var result = await this.Collection.UpdateManyAsync(match, addFieldsPipeline);
      return result.ModifiedCount;
    }

    /// <summary>
    /// Replaces at most one matching document.
    /// </summary>
    public virtual async Task<long> Replace(Expression<Func<T, bool>> match, T newItem)
    {
      if (match == null)
      {
        throw new ArgumentNullException(nameof(match));
      }

      if (newItem == null)
      {
        throw new ArgumentNullException(nameof(newItem));
      }

      var filter = Builders<T>.Filter.Where(match);
      // The count is 0 when nothing matches or the new item equals the stored one.
      var results = await this.Collection.ReplaceOneAsync(filter, newItem);
      return results.ModifiedCount;
    }
    /// <summary>
    /// These selector overloads skip the null checks of the overloads above; a null orderBy or
    /// pagination simply leaves that step out of the query.
    /// </summary>
    public async Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match, Expression<Func<T, TResult>> selector)
    {
      return await this.SelectableGetWorker(match, null, null, selector);
    }

    public async Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, Expression<Func<T, TResult>> selector)
    {
      return await this.SelectableGetWorker(match, orderBy, null, selector);
    }

    public async Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match, PaginationQuery pagination, Expression<Func<T, TResult>> selector)
    {
      return await this.SelectableGetWorker(match, null, pagination, selector);
    }

    public async Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination, Expression<Func<T, TResult>> selector)
    {
      return await this.SelectableGetWorker(match, orderBy, pagination, selector);
    }

    /// <summary>
    /// Projects every document in the collection, with no filter or paging.
    /// </summary>
    public async Task<IEnumerable<TResult>> GetAll<TResult>(Expression<Func<T, TResult>> selector)
    {
      return await this.Collection
        .AsQueryable()
        .Select(selector)
        .ToListAsync();
    }

    /// <summary>
    /// Every argument is optional: a null filter matches all documents, and an empty order string
    /// leaves the order to the server.
    /// </summary>
    public async Task<IEnumerable<object>> Get(Expression<Func<T, bool>> filter, string orderBy, PaginationQuery paginationQuery, LambdaExpression projection)
    {
      var result = this.Collection.AsQueryable();

      if (filter != null)
      {
        result = result.Where(filter);
      }

      if (!string.IsNullOrEmpty(orderBy))
      {
        // The order string is parsed by System.Linq.Dynamic.Core, so field names and direction
        // come from its text.
        result = result.OrderBy(orderBy) as IMongoQueryable<T>;
      }

      if (projection != null)
      {
        // The converter rewrites a lambda so its body is converted to object while its parameters
        // stay the same, so the projected rows come back typed as object.
        var selectedResult = (IMongoQueryable<object>)Core.DynamicQueryableExtensions.Select(result, projection, p => Expression.Lambda(Expression.Convert(p.Body, typeof(object)), p.Parameters));
        return await this.ExecutePagedQuery(selectedResult, paginationQuery);
      }
      else
      {
        return await this.ExecutePagedQuery(result, paginationQuery);
      }
    }

    /// <summary>
    /// Unlike GetWorkerImpl, Skip here is not compared with DefaultSkip, and a null pagination
    /// returns every row.
    /// </summary>
    private async Task<IEnumerable<TQueryType>> ExecutePagedQuery<TQueryType>(IMongoQueryable<TQueryType> result, PaginationQuery paginationQuery)
    {
      if (paginationQuery == null)
      {
        return await result.ToListAsync();
      }

      // Skip is passed on as it is; PaginationQuery already turns a negative skip into 0.
      result = result.Skip(paginationQuery.Skip);

      // The Take rule is the same as in GetWorkerImpl: a value at or below DefaultTake returns
      // every row after the skip.
      if (paginationQuery.Take > PaginationQuery.DefaultTake)
      {
        result = result.Take(paginationQuery.Take);
      }

      return await result.ToListAsync();
    }
  }
}
