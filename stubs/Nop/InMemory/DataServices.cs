// Stand-in for nopCommerce's data layer, settings and localization: in-memory implementations of the interfaces the plug-in calls.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Nop.Data
{
    /// <summary>
    /// A table kept in memory; inserted entities get the next id
    /// </summary>
    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _entities = new();
        private int _lastId;

        /// <summary>
        /// Returns a copy of the list taken under the lock, so a query sees the rows as they stood
        /// when it began; nopCommerce's Table is a live query over the database.
        /// </summary>
        public IQueryable<TEntity> Table
        {
            get
            {
                lock (_entities)
                    return _entities.ToList().AsQueryable();
            }
        }

        public Task InsertAsync(TEntity entity) => InsertAsync(new[] { entity });

        /// <summary>
        /// Ids come from a counter and no entity event is published; nopCommerce's repository
        /// rejects a null entity and publishes an inserted event unless told not to.
        /// </summary>
        public Task InsertAsync(IList<TEntity> entities)
        {
            lock (_entities)
                foreach (var entity in entities)
                {
                    entity.Id = ++_lastId;
                    _entities.Add(entity);
                }

            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity) => UpdateAsync(new[] { entity });

        /// <summary>
        /// Puts the given objects in place of the stored ones with the same id
        /// </summary>
        public Task UpdateAsync(IList<TEntity> entities)
        {
            lock (_entities)
                foreach (var entity in entities)
                {
                    var index = _entities.FindIndex(e => e.Id == entity.Id);
                    if (index >= 0)
                        _entities[index] = entity;
                }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the row in every case; nopCommerce's repository only marks an entity that
        /// implements ISoftDeletedEntity as deleted and keeps it.
        /// </summary>
        public Task DeleteAsync(TEntity entity)
        {
            lock (_entities)
                _entities.RemoveAll(e => e.Id == entity.Id);

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Configuration
{
    /// <summary>
    /// Settings stored property by property ("TypeName.PropertyName") per store; store 0 holds the shared values
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        internal static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            typeof(T).Name + "." + ((MemberExpression)keySelector.Body).Member.Name;

        internal static Setting FindSetting(IRepository<Setting> settingRepository, string key, int storeId, bool loadSharedValueIfNotFound)
        {
            var settings = settingRepository.Table.Where(s => s.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase)).ToList();
            return settings.FirstOrDefault(s => s.StoreId == storeId)
                ?? (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(s => s.StoreId == 0) : null);
        }

        /// <summary>
        /// Values are stored as JSON, so a string is kept with its quotes; nopCommerce stores
        /// settings as invariant strings through type converters.
        /// </summary>
        private async Task SetSettingAsync(string key, object value, Type type, int storeId)
        {
            var json = JsonSerializer.Serialize(value, type);
            var setting = FindSetting(_settingRepository, key, storeId, false);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = json, StoreId = storeId });
            else
            {
                setting.Value = json;
                await _settingRepository.UpdateAsync(setting);
            }
        }

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var setting = FindSetting(_settingRepository, type.Name + "." + property.Name, storeId, true);
                if (setting != null)
                    property.SetValue(settings, JsonSerializer.Deserialize(setting.Value, property.PropertyType));
            }

            return Task.FromResult(settings);
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(typeof(T).Name + "." + property.Name, property.GetValue(settings), property.PropertyType, storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0,
            bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(GetSettingKey(keySelector), keySelector.Compile()(settings), typeof(TPropType), storeId);

        /// <summary>
        /// Saves the value for the store when it overrides the shared value there (or for store 0), else removes the store's own value
        /// </summary>
        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (FindSetting(_settingRepository, GetSettingKey(keySelector), storeId, false) is Setting setting)
                await _settingRepository.DeleteAsync(setting);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new() =>
            Task.FromResult(FindSetting(_settingRepository, GetSettingKey(keySelector), storeId, false) != null);

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            foreach (var setting in _settingRepository.Table.Where(s => s.Name.StartsWith(typeof(T).Name + ".", StringComparison.InvariantCultureIgnoreCase)))
                await _settingRepository.DeleteAsync(setting);
        }

        /// <summary>
        /// The settings are read from the repository every time: there is no cache to clear
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// Ignores the store and keeps insertion order; nopCommerce limits languages to the store
        /// and sorts them by display order.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            Task.FromResult<IList<Language>>(_languageRepository.Table.Where(l => showHidden || l.Published).ToList());

        public Task<Language> GetLanguageByIdAsync(int languageId) =>
            Task.FromResult(_languageRepository.Table.FirstOrDefault(l => l.Id == languageId));
    }

    public class LocalizedEntityService : ILocalizedEntityService
    {
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

        public LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository)
        {
            _localizedPropertyRepository = localizedPropertyRepository;
        }

        internal static LocalizedProperty Find(IRepository<LocalizedProperty> repository, string keyGroup, int entityId, string key, int languageId) =>
            repository.Table.FirstOrDefault(lp => lp.LocaleKeyGroup == keyGroup && lp.EntityId == entityId && lp.LocaleKey == key && lp.LanguageId == languageId);

        /// <summary>
        /// Saves the value of the entity's property for the language; an empty value removes it
        /// </summary>
        public async Task SaveLocalizedValueAsync<T, TPropType>(T entity, Expression<Func<T, TPropType>> keySelector, TPropType localeValue,
            int languageId) where T : BaseEntity
        {
            var key = ((MemberExpression)keySelector.Body).Member.Name;
            var value = Convert.ToString(localeValue, CultureInfo.InvariantCulture);
            var property = Find(_localizedPropertyRepository, typeof(T).Name, entity.Id, key, languageId);
            if (property != null && string.IsNullOrEmpty(value))
                await _localizedPropertyRepository.DeleteAsync(property);
            else if (property != null)
            {
                property.LocaleValue = value;
                await _localizedPropertyRepository.UpdateAsync(property);
            }
            else if (!string.IsNullOrEmpty(value))
                await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
                {
                    LocaleKeyGroup = typeof(T).Name,
                    EntityId = entity.Id,
                    LocaleKey = key,
                    LanguageId = languageId,
                    LocaleValue = value
                });
        }
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly ILocalizedEntityService _localizedEntityService;
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        private readonly IRepository<Setting> _settingRepository;
        private readonly IWorkContext _workContext;

        public LocalizationService(ILanguageService languageService,
            ILocalizedEntityService localizedEntityService,
            IRepository<LocaleStringResource> resourceRepository,
            IRepository<LocalizedProperty> localizedPropertyRepository,
            IRepository<Setting> settingRepository,
            IWorkContext workContext)
        {
            _languageService = languageService;
            _localizedEntityService = localizedEntityService;
            _resourceRepository = resourceRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
            _settingRepository = settingRepository;
            _workContext = workContext;
        }

        /// <summary>
        /// The resource's value in the working language, else the key itself
        /// </summary>
        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var languageId = (await _workContext.GetWorkingLanguageAsync()).Id;
            return _resourceRepository.Table
                .FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.Equals(resourceKey, StringComparison.InvariantCultureIgnoreCase))
                ?.ResourceValue ?? resourceKey;
        }

        /// <summary>
        /// A stored value is used whenever one exists; nopCommerce by default returns the entity's
        /// own value unless at least two languages are published.
        /// </summary>
        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null) where TEntity : BaseEntity
        {
            var key = ((MemberExpression)keySelector.Body).Member.Name;
            languageId ??= (await _workContext.GetWorkingLanguageAsync()).Id;
            var value = LocalizedEntityService.Find(_localizedPropertyRepository, typeof(TEntity).Name, entity.Id, key, languageId.Value)?.LocaleValue;

            return string.IsNullOrEmpty(value)
                ? keySelector.Compile()(entity)
                : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(value);
        }

        /// <summary>
        /// The localized value of a setting for the store (the shared one where the store has none of its own)
        /// </summary>
        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TSettings : ISettings, new()
        {
            var setting = SettingService.FindSetting(_settingRepository, SettingService.GetSettingKey(keySelector), storeId, true);
            string value = null;
            if (setting != null && (!ensureTwoPublishedLanguages || (await _languageService.GetAllLanguagesAsync()).Count > 1))
                value = LocalizedEntityService.Find(_localizedPropertyRepository, nameof(Setting), setting.Id, nameof(Setting.Value), languageId)?.LocaleValue;

            return !string.IsNullOrEmpty(value) || !returnDefaultValue ? value : keySelector.Compile()(settings);
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new()
        {
            var setting = SettingService.FindSetting(_settingRepository, SettingService.GetSettingKey(keySelector), 0, false);
            if (setting != null)
                await _localizedEntityService.SaveLocalizedValueAsync(setting, s => s.Value, value, languageId);
        }
    }
}
