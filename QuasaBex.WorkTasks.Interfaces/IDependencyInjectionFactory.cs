using System;
using System.Collections.Generic;

namespace QuasaBex.WorkTasks.Interfaces
{
    /// <summary>
    /// Interface to encapsulate Dependency Injection Framework in play.
    /// </summary>
    /// <remarks>
    /// Dependency Injection Framework should be set outside Core PCL assembly.
    /// </remarks>
    public interface IDependencyInjectionFactory : IDisposable
    {
        /// <summary>
        /// Resolves T from the container, using whatever lifetime T was registered with.
        /// </summary>
        T Resolve<T>();

        /// <summary>
        /// Keys are constructor parameter names, and values are passed to those parameters.
        /// </summary>
        T Resolve<T>(IDictionary<string, object> constructorParameters);

        /// <summary>
        /// In Case of Constructor parameter.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        T Resolve<T>(string key, object value);

        /// <summary>
        /// Register Type and Type To
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="isSingleton"></param>
        void Register<T1, T2>(bool isSingleton) where T2 : T1;

        /// <summary>
        /// Non-generic form for types known only at runtime.
        /// </summary>
        object Resolve(Type typeToResolve);

        object Resolve(Type typeToResolve, string key, object value);

        /// <summary>
        /// Registering a view or Viewmodel without interface
        /// </summary>
        void Register<T>();
    }
}
