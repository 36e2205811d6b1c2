/*
 * Pairs a value with an error message, where an empty Error means success. Value reads as default
 * while Error is non-empty, including the initial "Not defined".
 */
namespace SyraVan
{
    class MyTuple<T>
    {
        private T _value;
        public T Value
        {
            set => _value = value;
            get
            {
                if (Error != "")
                    return default;
                else
                    return _value;
            }
        }

        public string Error { set; get; } = "Not defined";

        public MyTuple()
        {

        }
        public MyTuple(T value)
        {
            Error = "";
            Value = value;
        }

        /// <summary>
        /// A plain T converts to a success with an empty Error.
        /// </summary>
        public static implicit operator MyTuple<T>(T value) => new MyTuple<T>(value);
        internal void Deconstruct(out T value, out string error)
        {
            value = Value;
            error = Error;
        }
    }
}
