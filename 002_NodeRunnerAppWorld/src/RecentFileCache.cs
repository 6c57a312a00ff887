namespace NodeRunner.App.World;

/// <summary>
/// Un cache des lectures coûteuses — une collection, un dictionnaire de modèles ou de textures,
/// tenus par chemin.
/// <para>
/// Le décodage d'une entrée est paresseux <i>et</i> unique : il partage la lecture et son résultat
/// entre les visiteurs concurrents.
/// </para>
/// </summary>
internal sealed class RecentFileCache<T>
{
    private readonly System.Collections.Generic.Dictionary<string,System.Lazy<T>> _entries;
    // L'ordre d'entrée, pour jeter les plus anciennes.
    private readonly System.Collections.Generic.Queue<string> _order;
    private readonly int _capacity;

    public RecentFileCache(int capacity)
    {
        _capacity=capacity;
        _entries=new();
        _order=new();
    }
    /// <summary>Ce qu'on tient de <paramref name="path"/> — lu à la demande, sans plus d'entrées
    /// tenues que la capacité (les plus anciennes partent les premières).</summary>
    public T Get(string path,System.Func<string,T> read)
    {
        System.Lazy<T> entry;

        lock(_entries)
        {
            if(!_entries.TryGetValue(path,out entry!))
            {
                // ExecutionAndPublication makes concurrent callers for one path share a single
                // read; a read that throws keeps rethrowing that exception for the path until it
                // is evicted.
                entry=new(()=>read(path),System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
                _entries[path]=entry;
                _order.Enqueue(path);
                // Eviction is by insertion order, not by last use: a path read often still leaves
                // once capacity newer paths arrive.
                if(_order.Count>_capacity)
                    _entries.Remove(_order.Dequeue());
            }
        }

        // Evaluated outside the lock so a slow read never blocks other paths.
        return entry.Value;
    }
}
