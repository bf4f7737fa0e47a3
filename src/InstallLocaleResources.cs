/*
 * Reads localized string resources from XML files in the plugin's Localization folder and writes
 * them into the locale string resource table for every language the language service returns.
 * ImportOrUpdateAsync parses each file whose name carries a culture code and groups the values by
 * resource name. It then picks one value per language through FindBestCultureValue. New name and
 * language pairs are inserted in one batch, and existing rows are overwritten in a second batch
 * when the caller asks for it. UnInstallAsync removes resources by a name substring.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using System.Xml;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    public class InstallLocaleResources
    {
        #region Private: XML-Parsing

        private class ResourceEntry
        {
            public string Culture { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Picks one value for a culture in falling order: an exact culture match, then any entry
        /// whose culture starts with the same first two letters, then "en-US", then the first
        /// entry. It returns null for a null or empty list. For example, with entries "de-CH" and
        /// "en-US", culture "de-DE" gets the "de-CH" value and "fr-FR" gets the "en-US" value.
        /// </summary>
        private static string FindBestCultureValue(List<ResourceEntry> items, string cultureIdOrCode)
        {
            if (items == null || items.Count == 0)
                return null;

            // A null culture becomes empty text, which skips the two-letter step and falls through
            // to the "en-US" and first-entry fallbacks.
            var culture = (cultureIdOrCode ?? "").Trim();

            var exact = items.FirstOrDefault(l =>
                l.Culture.Equals(culture, StringComparison.InvariantCultureIgnoreCase));
            if (exact != null)
                return exact.Value;

            if (culture.Length >= 2)
            {
                var twoLetter = culture[..2];
                var byTwoLetter = items.FirstOrDefault(l =>
                    l.Culture.StartsWith(twoLetter, StringComparison.InvariantCultureIgnoreCase));
                if (byTwoLetter != null)
                    return byTwoLetter.Value;
            }

            var en = items.FirstOrDefault(l => l.Culture.Equals("en-US", StringComparison.InvariantCultureIgnoreCase));
            if (en != null)
                return en.Value;

            return items.FirstOrDefault()?.Value;
        }

        #endregion

        #region Public: Ressourcen holen, einspielen, updaten, löschen

        public static async Task InstallAsync()
        {
            // Passes true, so resources that already exist are overwritten with the file values.
            await ImportOrUpdateAsync(true);
        }

        public static async Task UpdateAsync()
        {
            // Passes false, so existing resources keep their values and only missing name and
            // language pairs are added.
            await ImportOrUpdateAsync(false);
        }

        public static async Task UnInstallAsync(string languageResourceMask)
        {
            // An empty or whitespace mask returns here, so nothing is deleted.
            if (string.IsNullOrWhiteSpace(languageResourceMask))
                return;

            var localeStringResourceRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();

            // Matches any resource whose name contains the mask anywhere, in every language, and
            // deletes the rows one at a time.
            var resources = localeStringResourceRepository.Table.Where(lsr => lsr.ResourceName.Contains(languageResourceMask)).ToList();

            foreach (var resource in resources)
            {
                await localeStringResourceRepository.DeleteAsync(resource);
            }
        }

        private static async Task ImportOrUpdateAsync(bool isUpdateIfFound)
        {
            var localizationPath = $"{PluginInfo.Folder}/Localization";

            var languageService = EngineContext.Current.Resolve<ILanguageService>();
            var localeStringResourceRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            var languages = await languageService.GetAllLanguagesAsync(true);
            if (languages == null || !languages.Any())
                return;

            // Keys ignore case, so names that differ only in case across files merge into one list
            // of per-culture values.
            var resourcesByName = new Dictionary<string, List<ResourceEntry>>(StringComparer.OrdinalIgnoreCase);

            var xmlFiles = fileProvider.EnumerateFiles(fileProvider.MapPath(localizationPath), "*.xml", topDirectoryOnly: true);
            foreach (var xmlFile in xmlFiles)
            {
                var fileName = Path.GetFileName(xmlFile);
                // Only files named like "ressources-de-CH.xml" are read, and the five characters
                // after the prefix are taken as the culture.
                if (!fileName.StartsWith("ressources-", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                // Shorter names are skipped so that the fixed Substring below stays inside the
                // name.
                if (fileName.Length < 19)
                    continue;

                var culture = fileName.Substring(11, 5);
                string currentName = null;

                using var reader = new XmlTextReader(xmlFile);
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // A LocaleResource element with a usable Name attribute sets a pending
                            // name. The next non-empty text or CDATA node read before an end tag
                            // becomes its value, even when it sits inside a nested child element.
                            if (reader.Name == "LocaleResource")
                            {
                                var nameAttr = reader.GetAttribute("Name");
                                // Here continue leaves the switch and moves the while loop on to
                                // the next node.
                                if (string.IsNullOrWhiteSpace(nameAttr))
                                    continue;

                                currentName = nameAttr.Trim();
                            }
                            break;

                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            if (!string.IsNullOrWhiteSpace(reader.Value) && !string.IsNullOrWhiteSpace(currentName))
                            {
                                var item = new ResourceEntry
                                {
                                    Culture = culture,
                                    Value = reader.Value.Trim()
                                };

                                // Several values for one name, from one file or from several, all
                                // go into its list, and FindBestCultureValue takes the first one
                                // that matches.
                                if (resourcesByName.TryGetValue(currentName, out var list))
                                    list.Add(item);
                                else
                                    resourcesByName[currentName] = new List<ResourceEntry> { item };
                            }

                            // Only the first text node after a name is used; clearing the name
                            // here drops any further text until the next LocaleResource.
                            currentName = null;
                            break;

                        case XmlNodeType.EndElement:
                            currentName = null;
                            break;
                    }
                }
            }

            if (resourcesByName.Count == 0)
                return;

            var resourceNames = resourcesByName.Keys.ToList();
            // Loads the existing rows for the parsed names in one query and indexes them by
            // lowercase name and language id, which matches the case-insensitive dictionary keys.
            var existingResources = localeStringResourceRepository.Table
                    .Where(lsr => resourceNames.Contains(lsr.ResourceName))
                    .ToList()
                .ToLookup(lsr => (Name: lsr.ResourceName.ToLowerInvariant(), Lang: lsr.LanguageId));

            var resourcesToInsert = new List<LocaleStringResource>();
            var resourcesToUpdate = new List<LocaleStringResource>();

            foreach (var (resourceName, items) in resourcesByName)
            {
                foreach (var language in languages)
                {
                    // Each language's culture is resolved against the file cultures, so a language
                    // without a file of its own still gets a fallback value.
                    var resourceValue = FindBestCultureValue(items, language.LanguageCulture);
                    if (string.IsNullOrWhiteSpace(resourceValue))
                        continue;

                    var key = (Name: resourceName.ToLowerInvariant(), Lang: language.Id);
                    var existing = existingResources[key].FirstOrDefault();
                    if (existing == null)
                    {
                        resourcesToInsert.Add(new LocaleStringResource
                        {
                            LanguageId = language.Id,
                            ResourceName = resourceName,
                            ResourceValue = resourceValue
                        });
                    }
                    else if (isUpdateIfFound)
                    {
                        // The loaded row is changed in place and saved in the batch update below.
                        existing.ResourceValue = resourceValue;
                        resourcesToUpdate.Add(existing);
                    }
                }
            }

            // Inserts and updates run as two batches, only after every name and language has been
            // processed.
            if (resourcesToInsert.Any())
                await localeStringResourceRepository.InsertAsync(resourcesToInsert);

            if (resourcesToUpdate.Any())
                await localeStringResourceRepository.UpdateAsync(resourcesToUpdate);
        }

        #endregion
    }
}
