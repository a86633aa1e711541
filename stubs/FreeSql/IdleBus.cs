// Stand-in for the IdleBus package, which the NuGet registry here does not serve: a keyed registry whose
// values are made on their first Get and then kept. Freeing values that stay idle is not part of it.
using System.Collections.Concurrent;

/// <summary>
/// 按键注册、首次 Get 时创建并保留的对象集合
/// </summary>
public class IdleBus<TKey, TValue> where TValue : class
{
    private readonly ConcurrentDictionary<TKey, Lazy<TValue>> values = new ConcurrentDictionary<TKey, Lazy<TValue>>();

    public bool Exists(TKey key) => values.ContainsKey(key);

    /// <summary>
    /// 注册，键已存在时返回 false
    /// </summary>
    public bool TryRegister(TKey key, Func<TValue> create) => values.TryAdd(key, new Lazy<TValue>(create));

    public TValue Get(TKey key)
    {
        return values.TryGetValue(key, out var value) ? value.Value : throw new Exception($"IdleBus 中没有注册 {key}");
    }
}
