// Stand-in for nopCommerce's Nop.Core: the types the plug-in uses, written from its calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;

namespace Nop.Core
{
    /// <summary>
    /// Declares the core contracts the plug-in calls: the entity base with its integer Id, the
    /// store and work contexts, the web helper, MIME constants, cache keys and the cache manager,
    /// the settings marker, the event publisher, and the startup and file provider interfaces. It
    /// also holds a static EngineContext that resolves services from the current request's scope
    /// when there is one, else from the application.
    /// </summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();

        Task<Vendor> GetCurrentVendorAsync();

        Task<Language> GetWorkingLanguageAsync();

        Task<Currency> GetWorkingCurrencyAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public static class MimeTypes
    {
        public const string ApplicationPdf = "application/pdf";
        public const string ImageSvgXml = "image/svg+xml";
        public const string TextPlain = "text/plain";
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);

        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// A settings class, stored property by property through ISettingService
    /// </summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        /// <summary>
        /// The TempData key under which the notifications wait for the next page
        /// </summary>
        public static string NotificationListKey => "NotificationList";
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);

        void Configure(IApplicationBuilder application);

        int Order { get; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);

        string Combine(params string[] paths);

        bool FileExists(string filePath);

        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);

        string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true);

        DateTime GetLastWriteTimeUtc(string path);

        void DeleteFile(string filePath);

        Task WriteAllBytesAsync(string filePath, byte[] bytes);
    }

    /// <summary>
    /// Gives access to the running application's services
    /// </summary>
    public class EngineContext
    {
        private readonly IServiceProvider _serviceProvider;

        public EngineContext(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public static EngineContext Current { get; private set; }

        public static void Create(IServiceProvider serviceProvider)
        {
            Current = new EngineContext(serviceProvider);
        }

        /// <summary>
        /// Resolves a service from the current request's scope, else from the application
        /// </summary>
        public T Resolve<T>() where T : class
        {
            var requestServices = _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            return (T)(requestServices ?? _serviceProvider).GetRequiredService(typeof(T));
        }
    }
}
