/*
 * Wires the configuration and the module's services into a hand-built container, resolves the
 * repository once, then runs every argument in order; with no arguments nothing is queried or
 * printed.
 */
using IxvoLio.Abp.FreeSql;
using IxvoLio.Abp.FreeSql.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

// 宿主：读取 appsettings.json，加载 FreeSqlModule，把每个命令行参数当作 SQL 在默认库上执行，每行结果打印为 JSON
var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
var services = new ServiceCollection();
services.AddSingleton<IConfiguration>(configuration);
services.AddApplication<FreeSqlModule>();
var repository = services.BuildServiceProvider().GetRequiredService<IFreeSqlRepository>();

foreach (var sql in args)
{
    foreach (var row in repository.Query(sql))
    {
        // Casting to object makes System.Text.Json serialize each row by its runtime type, so all
        // of its members are written.
        Console.WriteLine(JsonSerializer.Serialize((object)row));
    }
}
