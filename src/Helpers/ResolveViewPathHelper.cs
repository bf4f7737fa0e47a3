/*
 * Resolves which view file to render, so that theme and site-level copies take precedence over the
 * plugin's own views. GetViewPathAsync adds the ".cshtml" extension and passes the name to
 * GetThemesPathAsync. That method probes candidate paths and caches the chosen path per working
 * theme and file name.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment.Infrastructure.Cache;
using Microsoft.Extensions.Primitives;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Customers;
using Nop.Web.Framework.Themes;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewName) {
        // The check ignores case, so "Payment.CSHTML" is kept as is rather than getting a second
        // extension.
        if(!viewName.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase)) { viewName += ".cshtml"; }
        return await GetThemesPathAsync(viewName);
    }
    
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();
        var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        
        // The key includes the theme name, so each theme caches its own result for the same file.
        var cacheKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
        
        return await cacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            
            var path = "Themes/" + currentThemeName + "/Views/" + file;
            // Paths are probed in order: site theme, site Views, plugin theme, plugin Views.
            if(!fileProvider.FileExists(fileProvider.MapPath(path)))
            {
                path = "Views/" + file;
                if(!fileProvider.FileExists(fileProvider.MapPath(path)))
                {
                    path = PluginInfo.Folder + "/Themes/" + currentThemeName + "/Views/" + file;
                    if(!fileProvider.FileExists(fileProvider.MapPath(path)))
                    {
                        // This last fallback is returned without checking that the file exists.
                        path = PluginInfo.Folder + "/Views/" + file;
                    }
                }
            }
            
            return path;
        });
    }
}
