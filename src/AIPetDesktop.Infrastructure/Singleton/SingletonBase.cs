namespace AIPetDesktop.Infrastructure.Singleton
{
    /// <summary>
    /// One lazily created instance of T, made through its (possibly private) parameterless
    /// constructor.
    /// </summary>
    public abstract class SingletonBase<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!);

        public static T Instance => _instance.Value;
    }
}
