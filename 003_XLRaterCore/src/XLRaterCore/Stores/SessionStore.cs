/*
 * Holds a single value per closed type T in the static Current instance, with every read and write
 * locked on one object; Clear resets the value to null, so HasData turns false.
 */
namespace XLRaterCore.Stores
{
    public sealed class SessionStore<T> where T : class
    {
        public static readonly SessionStore<T> Current = new();
        private T?       _value;
        private readonly object _lock = new();
        private SessionStore() { }
        public void Set(T value) { lock (_lock) { _value = value; } }
        public T?    Get()      { lock (_lock) { return _value; } }
        public bool  HasData    { get { lock (_lock) { return _value != null; } } }
        public void  Clear()    { lock (_lock) { _value = null; } }
    }
}
