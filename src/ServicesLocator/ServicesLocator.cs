/*
 * Holds one provider per service type in a single instance created on first use. Register stores a
 * provider under the generic type argument, not its runtime type, and throws on a second
 * registration for the same type. Get returns it cast back to that type, HasService checks without
 * throwing, and Unregister removes it so another can be registered.
 */
using System;
using System.Collections.Generic;

namespace Lordenex.Toolkit.ServicesLocator
{
    public class ServicesLocator
    {
        #region PROPERTIES

        protected static ServicesLocator m_refInstance;

        /// <summary>
        /// Created on first read; the protected constructor makes this the only way to obtain an
        /// instance outside subclasses.
        /// </summary>
        public static ServicesLocator Instance
        {
            get
            {
                if (m_refInstance == null)
                {
                    m_refInstance = new ServicesLocator();
                }

                return m_refInstance;
            }
        }

        protected Dictionary<System.Type, object> m_mapTypeToServices = new Dictionary<Type, object>();

        #endregion



        #region CONSTRUCTORS

        protected ServicesLocator()
        {
        }

        #endregion


        #region METHODS

        /// <summary>
        /// Keyed by T, so Register&lt;ITcpServerService&gt;(service) and a registration of the same
        /// object under its class are separate entries, and Get must use the same T.
        /// </summary>
        public void Register<T>(T refProvider)
            where T : IServicesProvider
        {
            if (!m_mapTypeToServices.ContainsKey(typeof(T)))
            {
                m_mapTypeToServices[typeof(T)] = refProvider;
                return;
            }

            throw new Exception("Services provider already defined !");
        }

        /// <summary>
        /// Throws when nothing is registered for T.
        /// </summary>
        public void Unregister<T>()
            where T : IServicesProvider
        {
            if (m_mapTypeToServices.ContainsKey(typeof(T)))
            {
                m_mapTypeToServices.Remove(typeof(T));
                return;
            }

            throw new Exception("Services provider already defined !");
        }

        /// <summary>
        /// Throws rather than returning default, so call HasService first where the service is
        /// optional.
        /// </summary>
        public T Get<T>()
            where T : IServicesProvider
        {
            if (m_mapTypeToServices.ContainsKey(typeof(T)))
            {
                return (T)m_mapTypeToServices[typeof(T)];
            }

            throw new Exception("No provider defined for this service !");
        }

        public bool HasService<T>()
            where T : IServicesProvider
        {
            return m_mapTypeToServices.ContainsKey(typeof(T));
        }

        #endregion
    }
}
