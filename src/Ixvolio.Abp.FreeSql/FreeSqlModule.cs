/*
 * Reads the FreeSqlDBConfigList configuration section into a list of database configs during ABP
 * service setup, binds that section as options, and registers a single repository instance built
 * from the list.
 */
using FreeSql;
using FreeSql.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using Volo.Abp.AspNetCore;
using Volo.Abp.Modularity;
using IxvoLio.Abp.FreeSql.Interfaces;

namespace IxvoLio.Abp.FreeSql
{
    [DependsOn(typeof(AbpAspNetCoreModule))]
    public class FreeSqlModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var Configuration = context.Services.GetConfiguration();
            var section = Configuration.GetSection("FreeSqlDBConfigList");
            var configs = section.Get<List<FreeSqlDBConfig>>();
            // A missing section or an empty list both throw, so startup stops unless at least one
            // database entry is configured.
            if (configs.IsNullOrEmpty())
            {
                throw new Exception("FreeSql配置读取失败!");
            }

            context.Services.Configure<List<FreeSqlDBConfig>>(section);
            context.Services.AddSingleton<IFreeSqlRepository>(_ => new FreeSqlRepository(configs));
        }
    }
}
