using System;
using System.Collections.Generic;
using QuasaBex.WorkTasks.Interfaces;
using Unity;
using Unity.Lifetime;
using Unity.Resolution;

namespace QuasaBex.WorkTasks.DependencyInjection
{
    /// <summary>
    /// Proporciona la abstracción de los métodos de resolución, registro de dependencias y registro de objetos implementando la interfaz <see cref="IDependencyInjectionFactory">IDependencyInjectionFactory</see>.
    /// </summary>
    public class DependencyInjectionFactory : IDependencyInjectionFactory, IDisposable
    {
        #region Variable

        /// <summary>
        /// Variable a nivel de clase que contiene una instancia de la interfaz <see cref="IUnityContainer">IUnityContainer</see>.
        /// </summary>
        private IUnityContainer container;

        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="DependencyInjectionFactory">DependencyInjectionFactory</see>
        /// y crea una instancia de la interfaz <see cref="IUnityContainer">IUnityContainer</see>.
        /// </summary>
        public DependencyInjectionFactory()
        {
            // Each factory creates and owns its own container, so registrations are not shared
            // between factory instances.
            Container = new UnityContainer();
        }

        /// <summary>
        /// Obtiene o establece  el contenedor DI (contenedor raíz del interceptor).
        /// </summary>
        /// <value>
        /// Obtiene o establece un valor <see cref="IUnityContainer">IUnityContainer</see>
        /// que representa el contenedor DI (contenedor raíz del interceptor).
        /// </value>
        public IUnityContainer Container
        {
            get
            {
                return container;
            }

            set
            {
                // Dispose releases whatever container the field holds at that moment, including
                // one assigned here. A container replaced by this setter is not disposed by the
                // factory.
                container = value;
            }
        }

        #endregion

        #region Resolve

        /// <summary>
        ///Devuelve un objeto de tipo T que contiene las instancias de resolución de tipos de todas las solicitudes realizadas.
        /// </summary>
        /// <typeparam name="T">
        /// Tipo del componente que se resolverá
        /// </typeparam>
        /// <returns>
        ///Devuelve un objeto de tipo  "T" que corresponde al objeto
        /// general previamente registrado. Si "T" es un objeto creado por inyección, se inyectan también sus
        /// dependencias.
        /// </returns>
        public T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        /// <summary>
        /// Devuelve un objeto de tipo "T" que contiene las instancias de resolución de tipos de todas las solicitudes realizadas.
        /// </summary>
        /// <typeparam name="T">
        /// Tipo del componente que se resolverá
        /// </typeparam>
        /// <param name="key">
        /// Define el identificador asociado con un parámetro de inicialización de nombre. 
        /// </param>
        /// <param name="value">
        /// Corresponde al objeto asociado al parámetro de inicialización definido.
        /// </param>
        /// <returns>
        /// Devuelve un objeto tipo "T" con los valores asociados al parámetro de inicialización definido de acuerdo con el objeto y tipo seleccionado. 
        /// </returns>
        public T Resolve<T>(string key, object value)
        {
           // The override matches a constructor parameter by its name, given in key. Other
           // parameters are still resolved from the container.
           return Container.Resolve<T>(new ParameterOverride(key, value));
        }

        /// <summary>
        /// Devuelve un objeto genérico de tipo "T" con los parámetros de inicialización definidos de acuerdo con el objeto y tipo seleccionado. 
        /// </summary>
        /// <typeparam name="T">
        /// Tipo del componente que se resolverá
        /// </typeparam>
        /// <param name="constructorParameters">
        /// Corresponde a un arreglo de pares de “Identificador – Valor”, los cuales contienen las propiedades y valores de un servicio que se
        /// utilizará en la funcionalidad asignada dentro del SDC. 
        /// </param>
        /// <returns>
        /// Devuelve un objeto de tipo "T" con los valores asociados al parámetro de inicialización definido por “Identificador – Valor”.
        /// </returns>
        public T Resolve<T>(IDictionary<string, object> constructorParameters)
        {
            var parameters = new List<ResolverOverride>();

            // A null dictionary adds no overrides, so the call behaves like Resolve<T>(). An empty
            // dictionary behaves the same way.
            if (constructorParameters != null)
            {
                foreach (var constructorParameter in constructorParameters)
                {
                    // Each key must match a constructor parameter name of the type being built.
                    // Each pair overrides only that named parameter, and the container resolves
                    // the rest.
                    parameters.Add(new ParameterOverride(constructorParameter.Key, constructorParameter.Value));
                }
            }
            return Container.Resolve<T>(parameters.ToArray());
        }

        /// <summary>
        /// Devuelve un objeto del tipo de parámetro que fue previamente registrado en el contenedor. Si un objeto se creó por inyección, se inyectan también sus dependencias.
        /// </summary>
        /// <param name="typeToResolve">
        /// Tipo de componente que se resolverá
        /// </param>
        /// <returns></returns>
        public object Resolve(Type typeToResolve)
        {
            object objResolved = null;

            // A null type returns null instead of throwing, so callers must check the result.
            if (typeToResolve != null)
            {
                // The lookup selects the registration made without a name, as the Register
                // methods in this class make it.
                objResolved = Container.Resolve(typeToResolve);
            }

            return objResolved;
        }

        /// <summary>
        /// Devuelve un objeto del tipo de parámetro que fue previamente registrado
        /// en el contenedor. Si un objeto se creó por inyección, se inyectan también
        /// sus dependencias.
        /// </summary>
        /// <param name="typeToResolve">
        /// Tipo de componente que se resolverá.
        /// </param>
        /// <param name="key">Identificador del parámetro de inicialización a asignar.</param>
        /// <param name="value">Valor del parámetro de inicialización a asignar.</param>
        /// <returns></returns>
        public object Resolve(Type typeToResolve, string key, object value)
        {
            object objResolved = null;

            if (typeToResolve != null)
            {
                // The lookup works as in Resolve(Type). In addition, the single override
                // supplies value to the constructor parameter whose name equals key.
                objResolved = Container.Resolve(typeToResolve, new ParameterOverride(key, value));
            }
            return objResolved;
        }

        #endregion

        #region Register

        /// <summary>
        /// Registra uno a uno los objetos mediante el uso del contenedor de inyección de dependencias.
        /// </summary>
        /// <typeparam name="T1">
        /// Tipo declarado para el objeto. Por lo regular es una interfaz; en algunos casos se utilizan objetos
        /// abstractos para direccionar múltiples opciones por un determinado comportamiento.
        /// </typeparam>
        /// <typeparam name="T2">
        /// Tipo que se utilizará para IoC. Por lo regular este tipo o clase es quien implementa al tipo "T1".En algunos casos se utilizan objetos
        /// abstractos para direccionar múltiples opciones por un determinado comportamiento.
        /// </typeparam>
        /// <param name="isSingleton">
        /// Establece si el tipo/clase se registra bajo el patrón Singleton o no (por defecto siempre se inicializa).
        /// </param>
        public void Register<T1, T2>(bool isSingleton) where T2 : T1
        {
            if (isSingleton)
            {
                // ContainerControlledLifetimeManager keeps one instance for the lifetime of this
                // container and returns it on every resolve. Any override passed on a later
                // resolve has no effect once that instance exists.
                Container.RegisterType<T1, T2>(new ContainerControlledLifetimeManager());
            }
            else
            {
                // Without a lifetime manager, every resolve builds a new instance, and the
                // container does not keep it.
                Container.RegisterType<T1, T2>();
            }
        }

        /// <summary>
        /// Registra el comportamiento de un determinado objeto por su tipo, utilizando de forma previa el contenedor de IoC (Inversión de control o Contenedor de inyección de dependencias).
        /// </summary>
        /// <typeparam name="T">
        /// Un tipo que se utilizará para IoC.
        /// </typeparam>
        public void Register<T>()
        {
            // This registers the concrete type as itself with the default lifetime, so each
            // resolve returns a new object.
            Container.RegisterType<T>();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Libera los recursos utilizados por el contenedor de inyección de dependencias.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Libera el contenedor de inyección de dependencias cuando se solicita la liberación de recursos administrados.
        /// </summary>
        /// <param name="isDisposing">
        /// Indica si se liberan los recursos administrados.
        /// </param>
        private void Dispose(bool isDisposing)
        {
            // Setting the field to null makes a second Dispose call do nothing. After disposal,
            // Container is null, so any Resolve or Register call throws a NullReferenceException.
            if (isDisposing && container != null)
            {
                // Disposing the container also disposes the singletons it holds through
                // ContainerControlledLifetimeManager.
                container.Dispose();
                container = null;
            }
        }

        #endregion
    }
}
