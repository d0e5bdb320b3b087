// Stand-in for nopCommerce's core library (Nop.Core, Nop.Data): the types and members the plug-in calls, with plain
// in-memory behaviour. Not nopCommerce's code; written from the plug-in's call sites.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Services.Caching;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
        public NopException(string message, Exception inner) : base(message, inner) { }
    }

    public static class MimeTypes
    {
        public const string ApplicationOctetStream = "application/octet-stream";
        public const string TextCsv = "text/csv";
    }

    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
        {
            var all = source.ToList();
            TotalCount = all.Count;
            AddRange(all.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int TotalCount { get; }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Vendor> GetCurrentVendorAsync();
        Task<Currency> GetWorkingCurrencyAsync();
        Task<Language> GetWorkingLanguageAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetCurrentIpAddress();
    }

    /// <summary>Web helper over the current HTTP request.</summary>
    public class WebHelper(IHttpContextAccessor accessor) : IWebHelper
    {
        public string GetStoreLocation()
        {
            var request = accessor.HttpContext?.Request;
            return request == null ? "http://127.0.0.1/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        public string GetCurrentIpAddress()
            => accessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes.Where(p => !string.IsNullOrEmpty(p)).ToList();
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; }
        public int CacheTime { get; set; } = 60;

        public CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var key = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };
            if (!keyObjects.Any())
                return key;
            key.Key = string.Format(key.Key, keyObjects.Select(createCacheKeyParameters).ToArray());
            key.Prefixes = key.Prefixes.Select(p => string.Format(p, keyObjects.Select(createCacheKeyParameters).ToArray())).ToList();
            return key;
        }
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>In-memory cache: entries by key, removal by key or by any of the prefixes the key was made with.</summary>
    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        /// <summary>
        /// Entries never expire. CacheTime only decides whether a value is stored at all, and 0 or
        /// less skips it. nopCommerce's memory cache instead drops an entry after CacheTime
        /// minutes.
        /// </summary>
        private readonly ConcurrentDictionary<string, (object Value, List<string> Prefixes)> _entries = new(StringComparer.OrdinalIgnoreCase);

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_entries.TryGetValue(key.Key, out var entry))
                return (T)entry.Value;
            var value = await acquire();
            if (value != null && key.CacheTime > 0)
                _entries[key.Key] = (value, key.Prefixes.Append(key.Key).ToList());
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        /// <summary>
        /// Only entities are turned into their Id here, and every other parameter, lists of ids
        /// included, goes into string.Format as it is. nopCommerce also maps id lists to a hash.
        /// </summary>
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
            => cacheKey.Create(o => o is BaseEntity entity ? entity.Id : o, cacheKeyParameters);

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = prefixParameters.Any() ? string.Format(prefix, prefixParameters) : prefix;
            foreach (var pair in _entries.Where(p => p.Value.Prefixes.Any(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).ToList())
                _entries.TryRemove(pair.Key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Infrastructure
{
    public interface IEngine
    {
        T Resolve<T>() where T : class;
        object Resolve(Type type);
    }

    /// <summary>Resolves from the current request's services, else from the root provider.</summary>
    public class ServiceProviderEngine(IServiceProvider root) : IEngine
    {
        private IServiceProvider Provider
            => root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? root;

        public T Resolve<T>() where T : class => Provider.GetRequiredService<T>();
        public object Resolve(Type type) => Provider.GetRequiredService(type);
    }

    /// <summary>A plug-in's startup: registers its services and configures the application.</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration);
        void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder application);
        int Order { get; }
    }

    public static class EngineContext
    {
        /// <summary>
        /// Stays null until Replace is called, unlike nopCommerce, which creates the engine on the
        /// first read of Current.
        /// </summary>
        public static IEngine Current { get; private set; }

        public static void Replace(IEngine engine) => Current = engine;
    }

    public interface INopFileProvider
    {
        string GetFileExtension(string filePath);
        string GetFileName(string path);
        string Combine(params string[] paths);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        Task WriteAllBytesAsync(string filePath, byte[] bytes);
        string MapPath(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);
        void DeleteFile(string filePath);
    }

    /// <summary>Real files under the host's content root; "~/" maps to it.</summary>
    public class NopFileProvider(string root) : INopFileProvider
    {
        public string GetFileExtension(string filePath) => Path.GetExtension(filePath);
        public string GetFileName(string path) => Path.GetFileName(path);
        public string Combine(params string[] paths) => Path.Combine(paths);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
        public Task WriteAllBytesAsync(string filePath, byte[] bytes) => File.WriteAllBytesAsync(filePath, bytes);

        public string MapPath(string path)
        {
            path = path.Replace("~/", string.Empty).TrimStart('~', '/').Replace('\\', '/');
            return Path.Combine(root, path);
        }

        public bool DirectoryExists(string path) => Directory.Exists(path);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true)
            => Directory.EnumerateFiles(directoryPath, searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public void DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
    }
}

namespace Nop.Data
{
    using Nop.Core;

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
    }

    /// <summary>
    /// Repository over a list: ids assigned on insert; inserts, updates and deletes reach the
    /// <see cref="CacheEventConsumer{TEntity}"/> services registered for the entity.
    /// </summary>
    public class MemoryRepository<TEntity>(IServiceProvider services) : IRepository<TEntity> where TEntity : BaseEntity
    {
        /// <summary>
        /// The list holds the very objects passed in. Changing a fetched entity therefore changes
        /// the stored one even without UpdateAsync, unlike nopCommerce's database-backed
        /// repository, where only updates are saved.
        /// </summary>
        private readonly List<TEntity> _items = [];
        private readonly object _lock = new();
        private int _lastId;

        public IQueryable<TEntity> Table
        {
            get { lock (_lock) return _items.ToList().AsQueryable(); }
        }

        public Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_lock) return Task.FromResult(_items.FirstOrDefault(e => e.Id == id));
        }

        public Task InsertAsync(TEntity entity, bool publishEvent = true) => InsertAsync([entity], publishEvent);

        public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            lock (_lock)
            {
                foreach (var entity in entities)
                {
                    entity.Id = ++_lastId;
                    _items.Add(entity);
                }
            }
            if (publishEvent)
                await PublishAsync(entities);
        }

        public Task UpdateAsync(TEntity entity, bool publishEvent = true) => UpdateAsync([entity], publishEvent);

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            lock (_lock)
            {
                foreach (var entity in entities)
                {
                    var index = _items.FindIndex(e => e.Id == entity.Id);
                    if (index >= 0)
                        _items[index] = entity;
                }
            }
            if (publishEvent)
                await PublishAsync(entities);
        }

        public Task DeleteAsync(TEntity entity, bool publishEvent = true) => DeleteAsync([entity], publishEvent);

        public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            var ids = entities.Select(e => e.Id).ToHashSet();
            lock (_lock) _items.RemoveAll(e => ids.Contains(e.Id));
            if (publishEvent)
                await PublishAsync(entities);
        }

        /// <summary>
        /// Only the CacheEventConsumer services for this entity type hear of changes, and all three
        /// kinds of change call the same handler. nopCommerce publishes separate inserted, updated
        /// and deleted events through its event publisher, so other IConsumer handlers of those
        /// events get nothing here.
        /// </summary>
        private async Task PublishAsync(IList<TEntity> entities)
        {
            foreach (var consumer in services.GetServices<CacheEventConsumer<TEntity>>())
                foreach (var entity in entities)
                    await consumer.HandleEntityChangedAsync(entity);
        }
    }
}

namespace System.Linq
{
    /// <summary>The async LINQ calls the plug-in makes on <c>IRepository.Table</c>.</summary>
    public static class AsyncQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());
        public static Task<bool> AnyAsync<T>(this IQueryable<T> source) => Task.FromResult(source.Any());
        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, System.Linq.Expressions.Expression<Func<T, bool>> predicate)
            => Task.FromResult(source.Any(predicate));
    }
}
