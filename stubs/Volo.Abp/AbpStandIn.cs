// Stand-in for ABP (Volo.Abp.*), which the NuGet registry here does not serve.
// It holds only the members that IxvoLio.Abp.FreeSql and its host call: modules, DependsOn,
// the host's loader AddApplication, GetConfiguration and IsNullOrEmpty.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Modularity
{
    /// <summary>
    /// 模块基类
    /// </summary>
    public abstract class AbpModule
    {
        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }
    }

    /// <summary>
    /// 模块依赖的其他模块
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute : Attribute
    {
        public Type[] DependedTypes { get; }

        public DependsOnAttribute(params Type[] dependedTypes)
        {
            DependedTypes = dependedTypes;
        }
    }

    /// <summary>
    /// 配置服务时的上下文
    /// </summary>
    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; }

        public ServiceConfigurationContext(IServiceCollection services)
        {
            Services = services;
        }
    }
}

namespace Volo.Abp.AspNetCore
{
    /// <summary>
    /// AspNetCore 模块(空模块)
    /// </summary>
    public class AbpAspNetCoreModule : AbpModule
    {
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpServiceCollectionExtensions
    {
        /// <summary>
        /// 取服务集合中注册的 IConfiguration 实例
        /// </summary>
        public static IConfiguration GetConfiguration(this IServiceCollection services)
        {
            return services.LastOrDefault(s => s.ServiceType == typeof(IConfiguration) && !s.IsKeyedService)?.ImplementationInstance as IConfiguration
                ?? throw new InvalidOperationException("服务集合中没有注册 IConfiguration 实例");
        }

        /// <summary>
        /// 加载启动模块及其依赖的模块(依赖在前，每个一次)，并调用它们的 ConfigureServices
        /// </summary>
        public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services) where TStartupModule : AbpModule
        {
            // Only ConfigureServices is called here and the collection itself is returned; ABP's
            // AddApplication also runs PreConfigureServices and PostConfigureServices, registers
            // services by convention and returns an IAbpApplicationWithExternalServiceProvider.
            var moduleTypes = new List<Type>();
            AddModuleType(typeof(TStartupModule), moduleTypes);
            var context = new ServiceConfigurationContext(services);
            moduleTypes.ForEach(type => ((AbpModule)Activator.CreateInstance(type)).ConfigureServices(context));
            return services;
        }

        private static void AddModuleType(Type moduleType, List<Type> moduleTypes)
        {
            if (moduleTypes.Contains(moduleType))
                return;
            foreach (var dependedType in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
                AddModuleType(dependedType, moduleTypes);
            moduleTypes.Add(moduleType);
        }
    }
}

namespace System.Collections.Generic
{
    public static class AbpCollectionExtensions
    {
        /// <summary>
        /// 集合为 null 或没有元素
        /// </summary>
        public static bool IsNullOrEmpty<T>(this ICollection<T> source)
        {
            return source == null || source.Count <= 0;
        }
    }
}
