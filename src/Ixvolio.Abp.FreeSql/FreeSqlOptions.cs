/*
 * Defines the per-database FreeSql settings bound from configuration, plus an options wrapper
 * whose Value returns itself.
 */
using FreeSql.Internal;
using FreeSql.Internal.Model;
using Microsoft.Extensions.Options;
using System.Collections.Generic;

namespace IxvoLio.Abp.FreeSql
{
    public class FreeSqlOptions : IOptions<FreeSqlOptions>
    {
        public List<FreeSqlDBConfig> FreeSqlDBConfigList { get; set; }
        public FreeSqlOptions Value => this;
    }

    public class FreeSqlDBConfig
    {
        public byte DBIndex { get; set; }
        public string DBType { get; set; }
        public string DBName { get; set; }
        public string DBConn { get; set; }
        /// <summary>
        /// Lazy loading defaults to off, but because the type is nullable, configuration can also
        /// set it to null.
        /// </summary>
        public bool? UseLazyLoading { get; set; } = false;
        /// <summary>
        /// sql执行时长（毫秒）
        /// </summary>
        public int ElapsedMilliseconds { get; set; } = 6000;
    }
}
