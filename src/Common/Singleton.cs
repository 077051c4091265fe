using System;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// One process-wide instance of T, made on first use through T's non-public constructor.
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        private static readonly Lazy<T> __instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get
            {
                return __instance.Value;
            }
        }
    }
}
